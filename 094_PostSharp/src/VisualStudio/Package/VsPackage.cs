/*
 * Hosts the PostSharp extension inside Visual Studio. The package registers option pages, tool
 * windows and menu commands, and answers shell queries about the installed product. Startup runs
 * in two stages. Initialize fetches basic shell services and marshals the package for background
 * use. Once the DTE object exists, either at once or after a shell property change,
 * OnIdeInitializedAsync runs on the GUI thread to satisfy MEF imports, register commands, start
 * services and raise IdeInitialized. The imported services, the service provider and the static
 * Instance are shared by these stages, so code that uses imports must run after the second stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.PropertyPages;

namespace PostSharp.VisualStudio.Package
{
		[DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\10.0")]
		[InstalledProductRegistration("PostSharp", null, "5.0.10.0")]
		[PackageRegistration(UseManagedResourcesOnly = true)]
		[ProvideMenuResource(1000, 1)]
		[Guid("A3BC2802-87E4-4BFA-B3B4-169728639FB2")]
		[ProvideLoadKey("Standard", "5.0.10.0", "PostSharp", "BrineMex", 1)]
		[ProvideOptionPage(typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, false)]
		[ProvideOptionPage(typeof(LicensingOptionsPage), "PostSharp", "License", 0, 0, false)]
		[ProvideOptionPage(typeof(CeipOptionsPage), "PostSharp", "Feedback", 0, 0, false)]
		[ProvideOptionPage(typeof(CompiledImagesOptionsPage), "PostSharp", "Compiled Images", 0, 0, false)]
		[ProvideOptionPage(typeof(ProblemReportingOptionsPage), "PostSharp", "Error Reporting", 0, 0, false)]
		[ProvideToolWindow(typeof(AspectExplorerToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}")]
		[ProvideToolWindow(typeof(MetricsToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}")]
		[ProvideToolWindow(typeof(LearningHubToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}")]
		[ProvideAutoLoad("adfc4e64-0397-11d1-9f4e-00a0c911004f")]
		[ThreadAffine]
		public sealed partial class VsPackage : Microsoft.VisualStudio.Shell.Package, IVsInstalledProduct, IVsShellPropertyEvents
	{
				/// <summary>
				/// Native lookup of the thread that owns a window handle; it returns the thread id
				/// and writes the owning process id to the out parameter.
				/// </summary>
				[DllImportAttribute("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
		private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

				/// <summary>
				/// Marshals a COM interface pointer into a stream so that another thread can obtain
				/// its own proxy; Initialize uses it on the package itself.
				/// </summary>
				[DllImportAttribute("ole32.dll")]
		private static extern int CoMarshalInterThreadInterfaceInStream([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, out IStream ppStm);

				/// <summary>
				/// Unmarshals a pointer written by CoMarshalInterThreadInterfaceInStream and
				/// releases the stream, so each stream can be consumed only once;
				/// GetServiceFromBackgroundThread depends on this.
				/// </summary>
				[DllImportAttribute("ole32.dll")]
		private static extern int CoGetInterfaceAndReleaseStream(IStream pStm, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		[Reference]
		private PropertyPageFactory propertyPageFactory;
		/// <summary>
		/// Set by the constructor to the first package created; constructing a second package
		/// throws, so the field keeps pointing at that first instance.
		/// </summary>
		public static VsPackage Instance;
		[Reference]
		private MenuCommand menuItemAspectExplorer;
		[Reference]
		private MenuCommand menuItemMetrics;
		[Reference]
		private MenuCommand menuItemShowOptions;
		[Reference]
		private DTE2 dte;
		[Reference]
		private IVsShell shell;
		/// <summary>
		/// Cookie from AdviseShellPropertyChanges, held only while the package waits for the IDE to
		/// finish starting; OnShellPropertyChange passes it to Unadvise and resets it to zero.
		/// </summary>
		private uint adviseShellPropertyChangesCookie;
		/// <summary>
		/// Holds the marshalled package from Initialize until GetServiceFromBackgroundThread
		/// consumes it, after which it is set to null.
		/// </summary>
		[Reference]
		private IStream serviceProviderStream;
		/// <summary>
		/// Proxy unmarshalled from serviceProviderStream on the first background request and reused
		/// for every later request.
		/// </summary>
		[Reference]
		private IServiceProvider backgroundServiceProvider;
		[Reference]
		private IVsMonitorSelection monitorSelection;
		/// <summary>
		/// This field and the other [Import] and [ImportMany] fields stay null until
		/// OnIdeInitializedAsync calls SatisfyImportsOnce; code that reads them must run after that
		/// point.
		/// </summary>
		[Import]
		[Reference]
		private Lazy<IModelService> modelService;
		[ImportMany]
		[Reference]
		private Lazy<IPackageExtensionService>[] extensionServices;
		[Import]
		[Reference]
		private IAddAspectService addAspectService;
		[Import]
		[Reference]
		private Lazy<IOptionsService> optionsService;
		[Import]
		[Reference]
		private Lazy<ILicensingService> licensingService;
		[Import]
		[Reference]
		private QuickActionProvider quickActionProvider;
		[Import]
		[Reference]
		private Lazy<IQuickActionContextFilterEvaluator> quickActionContextEvaluator;
		[Import]
		[Reference]
		private Lazy<IQuickActionContextFactory> quickActionContextFactory;
		[Import]
		[Reference]
		private Lazy<IModelService> solutionWatcher;
		[Import]
		[Reference]
		private IAddPostSharpService addPostSharpService;
		/// <summary>
		/// Interface identifier passed both when marshalling the package and when unmarshalling it;
		/// the unmarshalled object is cast to IServiceProvider, so both calls must use this same
		/// value.
		/// </summary>
		private static Guid serviceProviderGuid;
		[Reference]
		public TaskProvider TaskProvider;
		/// <summary>
		/// Limits the automatic opening of the learning hub to one time per package lifetime;
		/// StartOpenLearningToolWindow sets it.
		/// </summary>
		private bool learningToolWindowOpenedOnce;
		/// <summary>
		/// Same resource id that IdBmpSplash and IdIcoLogoForAboutbox return as the literal 400.
		/// </summary>
		private const int packageIconResourceId = 400;
		/// <summary>
		/// Lock held around the last part of IDE initialization, which covers event subscription,
		/// service setup and the IdeInitialized event.
		/// </summary>
		[Reference]
		private readonly object initializedSync;
		[Reference]
		private MenuCommand learnPostSharpMenuItem;
		/// <summary>
		/// Created from the DTE in OnIdeInitializedAsync and exposed through the ServiceProvider
		/// property; null before that.
		/// </summary>
		[Reference]
		private ServiceProvider serviceProvider;
		[Reference]
		private IComponentModel container;
		[Reference]
		private PropertyPageFactory solutionPageFactory;

		/// <summary>
		/// Runs once, before any package member is used. It records the assembly's file version for
		/// exception reports and installs the unhandled-exception handler. It hooks assembly
		/// resolution before MetricsUtilities.Initialize, so any load that ordinary probing cannot
		/// satisfy during that call already goes through AssemblyResolver.
		/// </summary>
		static VsPackage()
		{
			serviceProviderGuid = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(typeof(VsPackage).Assembly.Location);
			// Builds the version from the four file-version parts; for example, major 5, minor 0,
			// build 10 and private 0 give 5.0.10.0.
			Version version = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
			PostSharp.Sdk.User.ExceptionPackager.SetApplicationInfo("PostSharp VSX", version, (string) null);
			UnhandledExceptionHandler.Initialize();
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(VsPackage.AssemblyResolver);
			// The same resolver also serves reflection-only loads, so metadata inspection can find
			// companion assemblies in the package directory.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(VsPackage.AssemblyResolver);
			MetricsUtilities.Initialize();
		}

		public VsPackage()
		{
			this.initializedSync = new object();
			// Atomically stores this package only if Instance is still null; if another package
			// already holds the slot, the constructor throws and the first instance stays.
			if (Interlocked.CompareExchange<VsPackage>(ref VsPackage.Instance, this, (VsPackage) null) != null)
				throw new InvalidOperationException();
		}

		private static Assembly AssemblyResolver(object sender, ResolveEventArgs args)
		{
			var assemblyName = new AssemblyName(args.Name).Name;
			var path = Path.Combine(Path.GetDirectoryName(typeof(VsPackage).Assembly.Location), assemblyName + ".dll");
			if (!File.Exists(path))
				return null;
			else
				return Assembly.LoadFrom(path);
		}

		/// <summary>
		/// Reads through the lazily imported options service, so it can only be used after
		/// OnIdeInitializedAsync has satisfied the imports.
		/// </summary>
		private PostSharp.VisualStudio.Services.Configuration.IAdvancedOptions AdvancedOptions
		{
			get
			{
				return this.optionsService.Value.AdvancedOptions;
			}
		}

		/// <summary>
		/// First stage of startup, called by the shell on the thread that loads the package. It
		/// fetches shell services and marshals the package for later background use. If the DTE is
		/// already available it starts the second stage now; otherwise it subscribes to shell
		/// property changes so OnShellPropertyChange starts it later. The second stage is posted
		/// through GuiThreadHelper.BeginInvoke rather than run inline.
		/// </summary>
		protected override void Initialize()
		{
			RequireGuiThreadAttribute.Initialize();
			// From here on, exceptions flagged as user-viewable are shown to the user as warning
			// message boxes.
			ExceptionHandler.ShowUserViewableException += new EventHandler<ShowUserViewableExceptionEventArgs>(this.OnShowUserViewableException);
			this.TaskProvider = new TaskProvider((IServiceProvider) this);
			this.shell = (IVsShell) this.GetService(typeof (SVsShell));
			this.monitorSelection = (IVsMonitorSelection) this.GetService(typeof (SVsShellMonitorSelection));
			this.dte = (DTE2) this.GetService(typeof (SDTE));
			IStream stream;
			// Marshalling takes place on the thread that owns the package object; a failing
			// HRESULT becomes an exception and aborts Initialize.
			ExceptionHandler.ThrowOnFailure(VsPackage.CoMarshalInterThreadInterfaceInStream(ref VsPackage.serviceProviderGuid, (object) this, out stream), "CoMarshalInterThreadInterfaceInStream failed.");
			this.serviceProviderStream = stream;
			// A null DTE means the IDE has not finished starting, so the package waits for the
			// shell property event instead of initializing now.
			if (this.dte == null)
			{
				TraceUtility.TraceInformation("DTE is not yet initialized.", new object[0]);
				uint pdwCookie;
				ExceptionHandler.ThrowOnFailure(this.shell.AdviseShellPropertyChanges((IVsShellPropertyEvents) this, out pdwCookie), "IVsShell.AdviseShellPropertyChanges failed.");
				this.adviseShellPropertyChangesCookie = pdwCookie;
			}
			else
				this.OnIdeInitialized();
			base.Initialize();
			// Runs after base.Initialize; if it fails, an ApplicationException propagates out of
			// Initialize.
			this.RegisterNuGetSource();
		}

		/// <summary>
		/// Writes a NuGet configuration file under %ProgramData%\NuGet\Config, creating the
		/// directory if needed. An existing file is never overwritten, and nothing happens when
		/// ProgramData is unset or empty. With ProgramData set to C:\ProgramData, the target is
		/// C:\ProgramData\NuGet\Config\nuget-postsharp.config.
		/// </summary>
		private void RegisterNuGetSource()
		{
			string environmentVariable = Environment.GetEnvironmentVariable("ProgramData");
			if (!string.IsNullOrEmpty(environmentVariable))
			{
				string path1 = Path.Combine(environmentVariable, "NuGet\\Config");
				string path = Path.Combine(path1, "nuget-postsharp.config");
				try
				{
					if (!System.IO.File.Exists(path))
					{
						if (!Directory.Exists(path1))
							Directory.CreateDirectory(path1);
						File.WriteAllText(path, OtherResources.NuGetSourceFile);
					}
				}
				catch (Exception ex)
				{
					// Any failure while checking or writing is rethrown with the target path in
					// the message, and the original exception is kept as the inner exception.
					throw new ApplicationException(string.Format("Cannot create file '{0}'. {1}.", (object) path, (object) ex.Message), ex);
				}
			}
		}

		/// <summary>
		/// Can be raised from any thread. The message box is posted to the GUI thread and shows
		/// only the exception message, with a warning icon.
		/// </summary>
		private void OnShowUserViewableException(object sender, ShowUserViewableExceptionEventArgs args)
		{
			GuiThreadHelper.BeginInvoke((Action) (() => VsShellUtilities.ShowMessageBox((IServiceProvider) this.serviceProvider, args.Exception.Message, "PostSharp", OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST)));
		}

		/// <summary>
		/// Returns a service through a proxy of the package that works off the GUI thread. The
		/// first call unmarshals the stream created in Initialize, which releases it, so the stream
		/// field is cleared and the proxy is cached for every later call.
		/// </summary>
		private object GetServiceFromBackgroundThread(Type serviceType)
		{
			if (this.backgroundServiceProvider == null)
			{
				object ppv;
				ExceptionHandler.ThrowOnFailure(VsPackage.CoGetInterfaceAndReleaseStream(this.serviceProviderStream, ref VsPackage.serviceProviderGuid, out ppv), "CoGetInterfaceAndReleaseStream failed.");
				this.backgroundServiceProvider = (IServiceProvider) ppv;
				// Orders the store of the cached proxy before the store that clears the stream
				// field.
				System.Threading.Thread.MemoryBarrier();
				this.serviceProviderStream = (IStream) null;
			}
			return this.backgroundServiceProvider.GetService(serviceType);
		}

		/// <summary>
		/// Entry point of the second startup stage, called both from Initialize and from
		/// OnShellPropertyChange; the actual work is posted to the GUI thread.
		/// </summary>
		private void OnIdeInitialized()
		{
			GuiThreadHelper.BeginInvoke(new Action(this.OnIdeInitializedAsync));
		}

		/// <summary>
		/// Second startup stage, and its order matters. The service provider and MEF container must
		/// exist before imports are satisfied. Imports must be satisfied before extension services,
		/// options, the solution watcher or the model service are touched. Command handlers are
		/// registered before IdeInitialized is raised. After a composition failure it calls
		/// FailInitialization and stops; on success it ends with FinishInitialization.
		/// </summary>
		private void OnIdeInitializedAsync()
		{
			TraceUtility.TraceInformation("IDE Initialized.", new object[0]);
			// Fetched again because Initialize may have run before the DTE existed.
			this.dte = (DTE2) this.GetService(typeof (SDTE));
			this.serviceProvider = new ServiceProvider((object) this.dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
			this.container = (IComponentModel) this.serviceProvider.GetService(typeof (SComponentModel));
			MetricsUtilities.SetVisualStudioVersion(DteHelpers.VisualStudioVersion);
			MetricsUtilities.SetVisualStudioEdition(this.dte.Edition);
			try
			{
				// A missing container or composition service is turned into a
				// CompositionException, so it takes the same recovery path as a failed
				// composition.
				if (this.container == null || this.container.DefaultCompositionService == null)
					throw new CompositionException();
				else
					AttributedModelServices.SatisfyImportsOnce(this.container.DefaultCompositionService, (object) this);
			}
			catch (Exception ex)
			{
				// Composition and MEF-cache failures show a message asking the user to delete the
				// component cache for this Visual Studio version; for example, dte.Version "11.0"
				// gives "%LocalAppData%\Microsoft\VisualStudio\11.0\ComponentModelCache", with the
				// placeholder left unexpanded in the text. Initialization is then marked failed
				// and the method returns, unless aggressive exception reporting is on, in which
				// case the exception is rethrown. Any other exception propagates.
				if (ExceptionHandler.IsCompositionException(ex) || ExceptionHandler.IsInvalidMefCacheException(ex))
				{
					TraceUtility.TraceError(ex.ToString(), new object[0]);
					string str = string.Format("%LocalAppData%\\Microsoft\\VisualStudio\\{0}\\ComponentModelCache", (object) this.dte.Version);
					string text = string.Format("The Visual Studio component cache seems to be corrupted. Please remove the '{0}' directory and restart VisualStudio. If the error remains, please contact PostSharp technical support.", (object) str);
					VsShellUtilities.ShowMessageBox((IServiceProvider) this.serviceProvider, text, "PostSharp", OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
					VsPackageInitializationHandler.FailInitialization();
					if (UserSettings.AggressiveExceptionReporting)
						throw;
					return;
				}
				else
					throw;
			}
			// Reading Value creates each imported extension here, and each one is then notified.
			foreach (Lazy<IPackageExtensionService> lazy in this.extensionServices)
				lazy.Value.OnIdeInitialized();
			TraceUtility.TraceInformation("Executing CompleteInitialization.", new object[0]);
			try
			{
				// Errors while configuring tracing are only written to the debugger log and never
				// stop startup.
				try
				{
					// With the diagnostic window option on, information tracing is enabled and
					// routed to a diagnostic pane; otherwise information tracing is turned off.
					if (this.AdvancedOptions.DiagnosticWindow)
					{
						TraceUtility.TraceInformationEnabled = true;
						DiagnosticPaneTraceListener traceListener = new DiagnosticPaneTraceListener();
						traceListener.Initialize(this);
						TraceUtility.Sink = traceListener;
					}
					else
						TraceUtility.TraceInformationEnabled = false;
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
			// Without a menu command service, the tool-window and options commands are not
			// registered; an error is traced and startup continues.
			OleMenuCommandService serviceChecked = this.GetService(typeof (IMenuCommandService)) as OleMenuCommandService;
			if (serviceChecked != null)
			{
				// Each id within guidAspectPackageCmdSet pairs a command with a handler that opens
				// a tool window or the general option page.
				this.menuItemAspectExplorer = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 257U, new EventHandler(this.ShowAspectExplorerActionMenuHandler));
				serviceChecked.AddCommand(this.menuItemAspectExplorer);
				this.menuItemMetrics = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 259U, new EventHandler(this.ShowMetricsActionMenuHandler));
				serviceChecked.AddCommand(this.menuItemMetrics);
				this.learnPostSharpMenuItem = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 258U, new EventHandler(this.ShowLearnToolboxActionMenuHandler));
				serviceChecked.AddCommand(this.learnPostSharpMenuItem);
				this.menuItemShowOptions = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 288U, new EventHandler(this.ShowGeneralOptionPageMenuHandler));
				serviceChecked.AddCommand(this.menuItemShowOptions);
			}
			else
				TraceUtility.TraceError("Cannot get IMenuCommandService.", new object[0]);
			this.AddMenuCommandHandlers();
			this.AddMainMenuCommandHandlers();
			// Runs the remaining setup under initializedSync. IdeInitialized subscribers are
			// called inside the lock, after services and the global provider are set up and before
			// the model refresh.
			lock (this.initializedSync)
			{
				this.solutionWatcher.Value.SolutionOpened += new EventHandler(this.OnSolutionOpened);
				this.InitializeServices();
				GlobalServiceProvider.OnIdeInitialized((IServiceProvider) this.serviceProvider);
				if (this.IdeInitialized != null)
					this.IdeInitialized((object) this, EventArgs.Empty);
				this.modelService.Value.Refresh();
			}
			// Covers a solution that is already present when startup ends; solutions opened later
			// are handled through SolutionOpened.
			if (this.dte.Solution != null)
				this.StartOpenLearningToolWindow();
			VsPackageInitializationHandler.FinishInitialization();
		}

		/// <summary>
		/// Registers the top-level menu commands. Unlike AddMenuCommandHandlers, it gets the
		/// service with a direct cast, so a service of another type raises an exception instead of
		/// being skipped. A null service skips registration, but the trace line below is still
		/// written.
		/// </summary>
		private void AddMainMenuCommandHandlers()
		{
			OleMenuCommandService serviceChecked = (OleMenuCommandService) this.GetService(typeof (IMenuCommandService));
			if (serviceChecked != null)
			{
				MenuCommand command1 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 304U, new EventHandler(this.OnOpenQuickActionManagerCommand));
				serviceChecked.AddCommand(command1);
				MenuCommand command2 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12289U, new EventHandler(this.OnOpenOptionDialogCommand));
				serviceChecked.AddCommand(command2);
				MenuCommand command3 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12290U, new EventHandler(this.OnOpenDocumentationCommand));
				serviceChecked.AddCommand(command3);
				MenuCommand command4 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12291U, new EventHandler(this.OnOpenSamplesCommand));
				serviceChecked.AddCommand(command4);
				MenuCommand command5 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12292U, new EventHandler(this.OnOpenBlogCommand));
				serviceChecked.AddCommand(command5);
				MenuCommand command6 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12293U, new EventHandler(this.OnOpenStackOverflowCommand));
				serviceChecked.AddCommand(command6);
				MenuCommand command7 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12294U, new EventHandler(this.OnOpenCommercialSupportCommand));
				serviceChecked.AddCommand(command7);
				// The purchase command also gets a status handler, which enables it only while the
				// licence is an evaluation.
				MenuCommand command8 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12295U, new EventHandler(this.OnPurchaseCommand), new EventHandler(this.OnBeforeStatusPurchaseCommand));
				serviceChecked.AddCommand(command8);
				MenuCommand command9 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12296U, new EventHandler(this.OnOpenFollowOnTwitterCommand));
				serviceChecked.AddCommand(command9);
				MenuCommand command10 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12297U, new EventHandler(this.OnOpenSendSmileCommand));
				serviceChecked.AddCommand(command10);
				MenuCommand command11 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12304U, new EventHandler(this.OnOpenSendFrownCommand));
				serviceChecked.AddCommand(command11);
				MenuCommand command12 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12305U, new EventHandler(this.OnOpenSendFacepalmCommand));
				serviceChecked.AddCommand(command12);
				MenuCommand command13 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12306U, new EventHandler(this.OnOpenUserVoiceCommand));
				serviceChecked.AddCommand(command13);
			}
			TraceUtility.TraceInformation("Added custom command handlers for top level menu.", new object[0]);
		}

		/// <summary>
		/// Shows the quick action manager as a modal window, which blocks the IDE until it closes.
		/// </summary>
		private void OnOpenQuickActionManagerCommand(object sender, EventArgs e)
		{
			new QuickActionManagerWindow().ShowModal();
		}

		/// <summary>
		/// Each link command opens its URL through the settings web browser helper, with "Menu" as
		/// the source label.
		/// </summary>
		private void OnOpenDocumentationCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.Documentation, "Menu", (string) null);
		}

		private void OnOpenSamplesCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.Samples, "Menu", (string) null);
		}

		private void OnOpenBlogCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.Blog, "Menu", (string) null);
		}

		private void OnOpenStackOverflowCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.StackOverflow, "Menu", (string) null);
		}

		private void OnOpenCommercialSupportCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.CommercialSupport, "Menu", (string) null);
		}

		private void OnPurchaseCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.Purchase, "Menu", (string) null);
		}

		private void OnOpenFollowOnTwitterCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.FollowOnTwitter, "Menu", (string) null);
		}

		private void OnOpenSendSmileCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.SendSmile, "Menu", (string) null);
		}

		private void OnOpenSendFrownCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.SendFrown, "Menu", (string) null);
		}

		private void OnOpenSendFacepalmCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.SendFacepalm, "Menu", (string) null);
		}

		private void OnOpenUserVoiceCommand(object sender, EventArgs e)
		{
			Settings.WebBrowser.OpenUrl(Links.UserVoice, "Menu", (string) null);
		}

		/// <summary>
		/// Called by the shell before the command is displayed; it reads the licensing service on
		/// each query and enables purchasing only for evaluation licences.
		/// </summary>
		private void OnBeforeStatusPurchaseCommand(object sender, EventArgs e)
		{
			OleMenuCommand oleMenuCommand = (OleMenuCommand) sender;
			if (oleMenuCommand == null)
				return;
			oleMenuCommand.Enabled = this.licensingService.Value.IsEvaluation;
		}

		private void OnOpenOptionDialogCommand(object sender, EventArgs e)
		{
			this.ShowOptionPage(typeof (GeneralOptionsPage));
		}

		/// <summary>
		/// Registers the Solution Explorer commands. Each one pairs an execute handler with a
		/// status handler that the shell calls before showing the item. The add-PostSharp command
		/// belongs to a different command set from the other three.
		/// </summary>
		private void AddMenuCommandHandlers()
		{
			OleMenuCommandService service = this.GetService(typeof (IMenuCommandService)) as OleMenuCommandService;
			if (service != null)
			{
				OleMenuCommand oleMenuCommand1 = MenuUtils.CreateMenuCommand(GuidList.guidDynamicMenuDevelopmentCmdSet, 14U, new EventHandler(this.AddPostSharpToProjectAction), new EventHandler(this.QueryStatusForAddPostSharpToProjectAction));
				service.AddCommand(oleMenuCommand1);
				OleMenuCommand oleMenuCommand2 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 1536U, new EventHandler(this.AddAspectAction), new EventHandler(this.QueryStatusForAddAspectAction));
				service.AddCommand(oleMenuCommand2);
				MenuCommand command1 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 1280U, new EventHandler(this.AddPolicyToProjectAction), new EventHandler(this.QueryStatusForAddPolicyToProjectAction));
				service.AddCommand(command1);
				MenuCommand command2 = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 1281U, new EventHandler(this.AddPolicyToSolutionAction), new EventHandler(this.QueryStatusForAddPolicyToSolutionAction));
				service.AddCommand(command2);
			}
			TraceUtility.TraceInformation("Added custom command handlers for Solution Explorer context menu.", new object[0]);
		}

		/// <summary>
		/// Shows the add-policy-to-solution command when at least one project in the solution
		/// supports policies, stopping at the first match; a solution with no projects keeps it
		/// hidden.
		/// </summary>
		private void QueryStatusForAddPolicyToSolutionAction(object sender, EventArgs e)
		{
			OleMenuCommand o = (OleMenuCommand) sender;
			bool flag = false;
			foreach (object obj in this.dte.Solution.Projects)
			{
				if (VsPackage.IsPolicySupportedForProject((Project) obj))
				{
					flag = true;
					break;
				}
			}
			o.Visible = flag;
		}

		/// <summary>
		/// Shows the project command only when a supported project is selected and its kind accepts
		/// policies.
		/// </summary>
		private void QueryStatusForAddPolicyToProjectAction(object sender, EventArgs e)
		{
			OleMenuCommand oleMenuCommand = (OleMenuCommand) sender;
			if (oleMenuCommand == null)
				return;
			Project selectedProject = VsPackage.GetSelectedProject();
			oleMenuCommand.Visible = selectedProject != null && VsPackage.IsPolicySupportedForProject(selectedProject);
		}

		/// <summary>
		/// Builds a quick action context from the whole solution and runs the shared policy flow;
		/// does nothing when there is no solution.
		/// </summary>
		private void AddPolicyToSolutionAction(object sender, EventArgs e)
		{
			if (this.dte.Solution == null)
				return;
			QuickActionContext context = this.quickActionContextFactory.Value.Create((object) this.dte.Solution);
			this.AddPolicyActionImpl(context);
		}

		/// <summary>
		/// Repeats the selection checks of GetSelectedProject but keeps the hierarchy, because the
		/// quick action context is created from the hierarchy rather than from the DTE project.
		/// </summary>
		private void AddPolicyToProjectAction(object sender, EventArgs e)
		{
			IVsHierarchy selectedHierarchy = VsPackage.GetSelectedHierarchy();
			if (selectedHierarchy == null)
				return;
			Project project = DteHelpers.ToDteProject(selectedHierarchy);
			if (project == null || !DteHelpers.IsProjectSupported(project))
				return;
			QuickActionContext context = this.quickActionContextFactory.Value.Create((object) selectedHierarchy);
			this.AddPolicyActionImpl(context);
		}

		/// <summary>
		/// Shared by the project and solution policy commands. It keeps rules whose
		/// AcceptableTargets share a bit with the mask 18432 (16384 plus 2048, so a rule with only
		/// 2048 set passes and one with only 1024 set does not) and that the evaluator finds
		/// eligible. It then flattens their actions into instances and offers them in a two-step
		/// wizard: selection, then progress. With no instances, a warning is shown instead, and
		/// only if the UI shell service is present.
		/// </summary>
		private void AddPolicyActionImpl(QuickActionContext context)
		{
			IEnumerable<IQuickAction> quickActions = (IEnumerable<IQuickAction>) Enumerable.SelectMany<IQuickActionRule, IQuickAction>(Enumerable.Where<IQuickActionRule>((IEnumerable<IQuickActionRule>) this.quickActionProvider.GetRules(), (Func<IQuickActionRule, bool>) (diagnostic => ((int) diagnostic.AcceptableTargets & 18432) != 0 && this.quickActionContextEvaluator.Value.IsEligible(context, diagnostic, CancellationToken.None))), (Func<IQuickActionRule, IEnumerable<IQuickAction>>) (diagnostic => diagnostic.Actions));
			SelectActionProcess process1 = new SelectActionProcess(context, Enumerable.Cast<QuickActionInstance>((IEnumerable) QuickActionExtensions.CreateInstances(quickActions, context, (Predicate<IQuickActionInstance>) null)), new SelectActionOptions("Select policy", "Select a policy", "Select the policy that will be added to the project."));
			if (process1.QuickActions.Count == 0)
			{
				Guid rclsidComp = new Guid();
				int pnResult;
				IVsUIShell uiShell = this.serviceProvider.GetService(typeof (SVsUIShell)) as IVsUIShell;
				if (uiShell != null)
					uiShell.ShowMessageBox(0U, ref rclsidComp, "PostSharp", "There is no policy that can be added to this project.", (string) null, 0U, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_WARNING, 1, out pnResult);
			}
			else
			{
				ProgressProcess process2 = new ProgressProcess((IProgressTaskProvider) process1, true, true);
				new VsWizardWindow(new IWizardProcess[2]
				{
					(IWizardProcess) process1,
					(IWizardProcess) process2
				})
				{
					Title = "Add PostSharp policy"
				}.ShowModal();
			}
		}

		/// <summary>
		/// Delegates entirely to the imported add-aspect service, which also decides the command's
		/// visibility in QueryStatusForAddAspectAction.
		/// </summary>
		private void AddAspectAction(object sender, EventArgs e)
		{
			this.addAspectService.AddAspect();
		}

		private void QueryStatusForAddAspectAction(object sender, EventArgs e)
		{
			OleMenuCommand oleMenuCommand = (OleMenuCommand) sender;
			if (oleMenuCommand == null)
				return;
			oleMenuCommand.Visible = this.addAspectService.CanAddAspect();
		}

		/// <summary>
		/// Records feature usage before checking the selection, so the click is counted even when
		/// no supported project is selected.
		/// </summary>
		private void AddPostSharpToProjectAction(object sender, EventArgs e)
		{
			MetricsUtilities.ReportFeatureUsage("AddPostSharpToProjectAction");
			Project selectedProject = VsPackage.GetSelectedProject();
			if (selectedProject == null)
				return;
			this.addPostSharpService.AddPostSharp(selectedProject);
		}

		/// <summary>
		/// Offers the command only for a supported project that does not have PostSharp installed
		/// yet; otherwise it is hidden.
		/// </summary>
		private void QueryStatusForAddPostSharpToProjectAction(object sender, EventArgs e)
		{
			OleMenuCommand oleMenuCommand = (OleMenuCommand) sender;
			if (oleMenuCommand == null)
				return;
			Project selectedProject = VsPackage.GetSelectedProject();
			if (selectedProject == null)
			{
				oleMenuCommand.Visible = false;
				return;
			}
			oleMenuCommand.Visible = !this.addPostSharpService.IsPostSharpInstalled(selectedProject);
		}

		/// <summary>
		/// Returns the DTE project behind the current selection, or null when nothing is selected,
		/// the selection has no DTE project, or the project type is not supported.
		/// </summary>
		private static Project GetSelectedProject()
		{
			IVsHierarchy selectedHierarchy = VsPackage.GetSelectedHierarchy();
			if (selectedHierarchy == null)
				return (Project) null;
			Project project = DteHelpers.ToDteProject(selectedHierarchy);
			if (project == null || !DteHelpers.IsProjectSupported(project))
				return (Project) null;
			else
				return project;
		}

		/// <summary>
		/// Reads the current selection from the global monitor selection service rather than the
		/// monitorSelection field, so it can work as a static helper. A zero hierarchy pointer
		/// yields null after a warning trace. The item id, multi-selection and selection container
		/// outputs are ignored.
		/// </summary>
		private static IVsHierarchy GetSelectedHierarchy()
		{
			IntPtr ppHier;
			uint pitemid;
			IVsMultiItemSelect ppMIS;
			IntPtr ppSC;
			ExceptionHandler.ThrowOnFailure(((IVsMonitorSelection) Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof (SVsShellMonitorSelection))).GetCurrentSelection(out ppHier, out pitemid, out ppMIS, out ppSC), "IVsMonitorSelection.GetCurrentSelection");
			if (ppHier == IntPtr.Zero)
			{
				TraceUtility.TraceWarning("IVsMonitorSelection.GetCurrentSelection returned NULL.", new object[0]);
				return (IVsHierarchy) null;
			}
			else
				return Marshal.GetTypedObjectForIUnknown(ppHier, typeof (IVsHierarchy)) as IVsHierarchy;
		}

		/// <summary>
		/// Decides by project kind. Two kinds are accepted directly. The third is treated as a
		/// container whose items are searched recursively for a qualifying sub-project. Any other
		/// kind, or a container with no qualifying sub-project, returns false.
		/// </summary>
		private static bool IsPolicySupportedForProject(Project project)
		{
			switch (project.GetKindSafe())
			{
			case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
			case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
				return true;
			case "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}":
				if (project.ProjectItems != null)
				{
					foreach (ProjectItem projectItem in project.ProjectItems)
					{
						if (projectItem.SubProject != null && VsPackage.IsPolicySupportedForProject(projectItem.SubProject))
							return true;
					}
				}
				break;
			}
			return false;
		}

		private void OnSolutionOpened(object sender, EventArgs e)
		{
			this.StartOpenLearningToolWindow();
		}

		/// <summary>
		/// Opens the learning hub at most once per session. It goes ahead when the user flag asks
		/// for it, or when the open-on-startup option is set and the licence is an evaluation. For
		/// example, with the flag false, the option true and a paid licence, it returns without
		/// opening. The user flag is cleared before scheduling, and the window appears on the GUI
		/// thread after a five-second wait on the thread pool.
		/// </summary>
		private void StartOpenLearningToolWindow()
		{
			TraceUtility.TraceInformation("Solution opened. Checking if we should open the Learning toolbox.", new object[0]);
			if (this.learningToolWindowOpenedOnce)
			{
				TraceUtility.TraceInformation("Do not open the learning toolbox because it was already opened in this session.", new object[0]);
			}
			else
			{
				TraceUtility.TraceInformation("AutoDisplayLearnToolWindowUser={0}, licenseManager", new object[1]
				{
					(object) UserSettings.AutoDisplayLearnToolWindowUser
				});
				if (!UserSettings.AutoDisplayLearnToolWindowUser && (!this.optionsService.Value.LearningHubOptions.OpenOnStartup || !this.licensingService.Value.IsEvaluation))
					return;
				TraceUtility.TraceInformation("Opening the Learning Path tool window.", new object[0]);
				UserSettings.AutoDisplayLearnToolWindowUser = false;
				ThreadPool.QueueUserWorkItem((WaitCallback) (state =>
				{
					System.Threading.Thread.Sleep(5000);
					GuiThreadHelper.BeginInvoke((Action) (() => this.ShowToolWindow<LearningHubToolWindow>()));
				}));
				this.learningToolWindowOpenedOnce = true;
			}
		}

		/// <summary>
		/// Menu handler that opens the learning hub directly, without the once-per-session limit.
		/// </summary>
		private void ShowLearnToolboxActionMenuHandler(object sender, EventArgs e)
		{
			this.ShowToolWindow<LearningHubToolWindow>();
		}

		/// <summary>
		/// Null until OnIdeInitializedAsync creates the provider from the DTE.
		/// </summary>
		public IServiceProvider ServiceProvider
		{
			get
			{
				return (IServiceProvider) this.serviceProvider;
			}
		}

		/// <summary>
		/// Raised at the end of the second startup stage, inside the initializedSync lock, after
		/// services are set up and before the model refresh.
		/// </summary>
		public event EventHandler IdeInitialized;

		private void ShowGeneralOptionPageMenuHandler(object sender, EventArgs e)
		{
			this.ShowOptionPage(typeof (GeneralOptionsPage));
		}

		private void ShowAspectExplorerActionMenuHandler(object sender, EventArgs e)
		{
			this.ShowToolWindow<AspectExplorerToolWindow>();
		}

		private void ShowMetricsActionMenuHandler(object sender, EventArgs e)
		{
			this.ShowToolWindow<MetricsToolWindow>();
		}

		/// <summary>
		/// Shows a tool window as a floating frame near the top-right corner of the active frame,
		/// sized 450 by 279 and inset 40 pixels. For an active frame at x 100, width 1200 and y 80,
		/// the window goes to x 100+1200-450-40 = 810 and y 120. Placement happens only when the
		/// window is not already on screen; an on-screen window is returned unchanged. Afterwards,
		/// the owner docked window of the previously active frame is activated.
		/// </summary>
		public T ShowFloatingToolWindow<T>() where T : ToolWindowPane
		{
			int num = 279;
			object objElement;
			// Element 1 of the monitor selection is cast to a window frame, and its position is
			// the reference for the placement below.
			ExceptionHandler.ThrowOnFailure(this.monitorSelection.GetCurrentElementValue(1U, out objElement), "IVsMonitorSelection.GetCurrentElementValue failed.");
			IVsWindowFrame ppWindowFrame = (IVsWindowFrame) objElement;
			VSSETFRAMEPOS[] pnX = new VSSETFRAMEPOS[1];
			Guid guidRelativeTo;
			int px;
			int py;
			int pcx;
			int pcy;
			ExceptionHandler.ThrowOnFailure(ppWindowFrame.GetFramePos(pnX, out guidRelativeTo, out px, out py, out pcx, out pcy), "IVsWindowFrame.GetFramePos failed.");
			T toolWindow = this.GetToolWindow<T>(true);
			if (toolWindow.Frame != null)
			{
				IVsWindowFrame frame = (IVsWindowFrame) toolWindow.Frame;
				int pfOnScreen;
				frame.IsOnScreen(out pfOnScreen);
				if (pfOnScreen == 0)
				{
					ExceptionHandler.ThrowOnFailure(frame.SetProperty(-3008, (object) 1), "IVsWindowFrame.SetProperty");
					ExceptionHandler.ThrowOnFailure(frame.ShowNoActivate(), "IVsWindowFrame.ShowNoActivate failed.");
					ExceptionHandler.ThrowOnFailure(frame.SetFramePos(VSSETFRAMEPOS.SFP_fSize, ref guidRelativeTo, 0, 0, 450, num), "IVsWindowFrame.SetFramePos failed.");
					ExceptionHandler.ThrowOnFailure(frame.SetFramePos(VSSETFRAMEPOS.SFP_fMove, ref guidRelativeTo, px + pcx - 450 - 40, py + 40, 450, num), "IVsWindowFrame.SetFramePos failed.");
					((IVsWindowFrame2) ppWindowFrame).ActivateOwnerDockedWindow();
				}
			}
			return toolWindow;
		}

		/// <summary>
		/// Looks up the window without creating it, so it returns null for a window that was never
		/// created; otherwise it hides the window's frame if there is one.
		/// </summary>
		public T HideToolWindow<T>() where T : ToolWindowPane
		{
			var tToolWindow = this.GetToolWindow<T>(false);
			if ((object) tToolWindow != null && tToolWindow.Frame != null)
				ExceptionHandler.ThrowOnFailure(((IVsWindowFrame) tToolWindow.Frame).Hide(), "IVsWindowFrame.Hide failed.");
			return tToolWindow;
		}

		/// <summary>
		/// Creates the window if needed and shows its frame; a failing HRESULT throws.
		/// </summary>
		public T ShowToolWindow<T>() where T : ToolWindowPane
		{
			T toolWindow = this.GetToolWindow<T>(true);
			if ((object) toolWindow != null && (object) toolWindow.Frame != null)
				ExceptionHandler.ThrowOnFailure(((IVsWindowFrame) toolWindow.Frame).Show(), "IVsWindowFrame.Show failed.");
			return toolWindow;
		}

		private string GetResourceString(string resourceId)
		{
			string pbstrValue = "";
			IVsResourceManager service = this.GetService(typeof (SVsResourceManager)) as IVsResourceManager;
			if (service != null)
				Marshal.ThrowExceptionForHR(service.LoadResourceString(ref GuidList.guidAspectPackagePkg, -1, resourceId, out pbstrValue));
			return pbstrValue;
		}

		/// <summary>
		/// The IVsInstalledProduct members return 0 to report success; both images come from
		/// resource 400, the same value as packageIconResourceId.
		/// </summary>
		int IVsInstalledProduct.IdBmpSplash(out uint pIdBmp)
		{
			pIdBmp = 400U;
			return 0;
		}

		int IVsInstalledProduct.IdIcoLogoForAboutbox(out uint pIdIco)
		{
			pIdIco = 400U;
			return 0;
		}

		int IVsInstalledProduct.OfficialName(out string pbstrName)
		{
			pbstrName = this.ProductName;
			return 0;
		}

		int IVsInstalledProduct.ProductDetails(out string pbstrProductDetails)
		{
			pbstrProductDetails = this.GetResourceString("@112");
			return 0;
		}

		/// <summary>
		/// Reports the PostSharp SDK version as the product id, which need not match the file
		/// version read in the static constructor.
		/// </summary>
		int IVsInstalledProduct.ProductID(out string pbstrPid)
		{
			pbstrPid = PostSharp.Sdk.ApplicationInfo.Version.ToString();
			return 0;
		}

		/// <summary>
		/// While startup is pending, this handler watches shell property -9014. When that property
		/// changes to false, the subscription is removed and the second startup stage begins. Other
		/// properties and values are ignored, and 0 is returned in every case.
		/// </summary>
		int IVsShellPropertyEvents.OnShellPropertyChange(int propid, object var)
		{
			if (-9014 == propid && !(bool) var)
			{
				ExceptionHandler.ThrowOnFailure(this.shell.UnadviseShellPropertyChanges(this.adviseShellPropertyChangesCookie), "IVsShell.UnadviseShellPropertyChanges failed.");
				this.adviseShellPropertyChangesCookie = 0U;
				this.OnIdeInitialized();
			}
			return 0;
		}

		/// <summary>
		/// Loaded from resources on every read, so each access queries the resource manager again.
		/// </summary>
		public string ProductName
		{
			get
			{
				return this.GetResourceString("@110");
			}
		}

		/// <summary>
		/// Can be called from any thread; adding the task is posted to the GUI thread.
		/// </summary>
		public void AddTask(Task task)
		{
			GuiThreadHelper.BeginInvoke((Action) (() => this.AddTaskImpl(task)));
		}

		/// <summary>
		/// Adds the task to the package's task provider and then brings the error list to the
		/// front.
		/// </summary>
		private void AddTaskImpl(Task task)
		{
			this.TaskProvider.Tasks.Add(task);
			((IVsErrorList) ServiceProviderHelper.GetServiceChecked((IServiceProvider) this, typeof (SVsErrorList))).BringToFront();
		}

		/// <summary>
		/// Creates the project and solution property page factories, then the optional Code
		/// Analysis integration; called from OnIdeInitializedAsync under initializedSync.
		/// </summary>
		private void InitializeServices()
		{
			this.propertyPageFactory = new PropertyPageFactory(typeof (MainPropertyPage));
			this.solutionPageFactory = new PropertyPageFactory(typeof (GeneralSolutionOptionsPage));
			this.InstallFxcopPropertyPage();
		}

		/// <summary>
		/// Checks whether the package with the first GUID is installed and, if so, registers a
		/// "Code Analysis" property page with order 3 for two project types. On DTE version 11 or
		/// later, it also loads a second package when that package is installed but not yet loaded,
		/// tracing success or failure. OptionalServices is initialized only on this installed path,
		/// and a failed installation query throws.
		/// </summary>
		private void InstallFxcopPropertyPage()
		{
			Guid guid1 = new Guid("72391CE3-743A-4a55-8927-4217541F6517");
			Guid guid2 = new Guid("FAE04EC0-301F-11d3-BF4B-00C04F79EFBC");
			Guid pageGuid = new Guid("984AE51A-4B21-44E7-822C-DD5E046893EF");
			Guid guid3 = new Guid("F184B08F-C81C-45f6-A57F-5ABD9991F28F");
			int pbInstalled;
			Marshal.ThrowExceptionForHR(this.shell.IsPackageInstalled(ref guid1, out pbInstalled));
			if (pbInstalled != 0)
			{
				TraceUtility.TraceInformation("Adding property panes for Code Analysis.", new object[0]);
				this.InstallPropertyPage(new Guid[2]
				{
					guid2,
					guid3
				}, pageGuid, 3, "Code Analysis");
				// Parses the DTE version string; for example, "11.0" gives major 11, which enables
				// the extra package load.
				Version version = new Version(this.dte.Version);
				if (version.Major >= 11)
				{
					Guid guid4 = new Guid("B20604B0-72BC-4953-BB92-95BF26D30CFA");
					int pfInstalled;
					Marshal.ThrowExceptionForHR(shell.IsPackageInstalled(ref guid4, out pfInstalled));
					if (pfInstalled != 0)
					{
						IVsPackage ppPackage;
						this.shell.IsPackageLoaded(ref guid4, out ppPackage);
						if (ppPackage == null)
						{
							if (shell.LoadPackage(ref guid4, out ppPackage) == 0)
								TraceUtility.TraceInformation("Successfully loaded package 'Code Analysis Rule Set Editor'.", new object[0]);
							else
								TraceUtility.TraceInformation("Failed to load package 'Code Analysis Rule Set Editor'.", new object[0]);
						}
					}
				}
				OptionalServices.Initialize(version);
			}
			else
				TraceUtility.TraceInformation("Code Analysis is not installed. Don't add property panes.", new object[0]);
		}

		/// <summary>
		/// For each project type, writes a key under HKEY_CURRENT_USER below the application
		/// registry root: Projects\{type}\ConfigPropertyPages\{page}. The key gets a DWORD
		/// PageOrder and the display name as its default value. Doubled braces in the format string
		/// produce literal braces, so a GUID renders as "{fae04ec0-...}".
		/// </summary>
		private void InstallPropertyPage(Guid[] projectTypesGuid, Guid propertyPageGuid, int pageOrder, string name)
		{
			foreach (Guid projectTypeGuid in projectTypesGuid)
			{
				using (RegistryKey keyName = VsPackage.OpenWritableRegistryKey(this.GetKeyName(string.Format("Projects\\{{{0}}}\\ConfigPropertyPages\\{{{1}}}", (object) projectTypeGuid, (object) propertyPageGuid))))
				{
					TraceUtility.TraceInformation("Writing registry key '{0}'", new object[1]
					{
						(object) keyName.ToString()
					});
					keyName.SetValue("PageOrder", (object) pageOrder, RegistryValueKind.DWord);
					keyName.SetValue((string) null, (object) name, RegistryValueKind.String);
				}
			}
		}

		/// <summary>
		/// Opens the key for writing under HKEY_CURRENT_USER, creating it when it does not exist.
		/// </summary>
		private static RegistryKey OpenWritableRegistryKey(string keyName)
		{
			return Registry.CurrentUser.OpenSubKey(keyName, true) ?? Registry.CurrentUser.CreateSubKey(keyName);
		}

		/// <summary>
		/// Strips the hive from the application registry root so the path can be reopened under
		/// CurrentUser. A root named "HKEY_CURRENT_USER\A\B" with sub-key "C" gives "A\B\C".
		/// Everything up to and including the first backslash is removed, whichever hive the root
		/// names.
		/// </summary>
		private string GetKeyName(string subKey)
		{
			string str = this.ApplicationRegistryRoot.Name + "\\" + subKey;
			int num = str.IndexOf('\\');
			return str.Substring(num + 1);
		}

		/// <summary>
		/// Parses a trimmed version string from a file; for example, " 1.2.3 " followed by a
		/// newline gives 1.2.3. Any failure, including a missing file or a bad format, yields null.
		/// </summary>
		private static Version ReadVersionFile(string file)
		{
			try
			{
				return new Version(File.ReadAllText(file).Trim());
			}
			catch (Exception)
			{
				return (Version) null;
			}
		}

		/// <summary>
		/// Flushes feature-usage metrics before the base disposal, then disposes only the extension
		/// services already created, so disposal does not instantiate lazy extensions. Clearing the
		/// array makes a repeated Dispose skip that loop.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			MetricsUtilities.FlushFeatureUsage(false);
			base.Dispose(disposing);
			if (this.extensionServices != null)
			{
				foreach (Lazy<IPackageExtensionService> lazy in this.extensionServices)
				{
					if (lazy.IsValueCreated)
						((IDisposable) lazy.Value).Dispose();
				}
				this.extensionServices = (Lazy<IPackageExtensionService>[]) null;
			}
		}
        }
}
