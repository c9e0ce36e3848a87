/*
 * Registers the package with Visual Studio through attributes and performs the delayed
 * initialization that wires up services and menu commands. The attributes declare auto-load, menu
 * resources, option and profile pages, property-page objects and tool windows.
 * InitializePackageAsync works in a fixed order. It gets DTE and builds a synchronous service
 * provider, hooks the error message box, and checks per-user extensions. It then publishes the
 * service providers and waits for the imported services. After that it starts tracing and
 * auto-start services, subscribes to solution events, raises the IDE-initialized notification,
 * registers commands and shows the main menu. Any exception is reported, signalled to
 * ServiceProviderFactory, and turned into a false result. InitializeCommandsAsync adds each
 * command to the OleMenuCommandService under its command set and numeric ID.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Diagnostics;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.Options.General;
using PostSharp.VisualStudio.View.PropertyPages;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package
{
    // Synchronized applies the PostSharp threading model to the package. The other attributes are
    // registration metadata. In each ProvideToolWindow entry, the Window GUID names an existing
    // shell window to dock beside.
    [PostSharp.Patterns.Threading.Synchronized]
    [Microsoft.VisualStudio.Shell.PackageRegistration(UseManagedResourcesOnly = true)]
    [Microsoft.VisualStudio.Shell.ProvideAutoLoad("adfc4e64-0397-11d1-9f4e-00a0c911004f")]
    [Microsoft.VisualStudio.Shell.ProvideLoadKey("Standard", "6.7.7.0", "PostSharp", "BrineMex",
        1)]
    [Microsoft.VisualStudio.Shell.ProvideMenuResource(1000, 1)]
    [Microsoft.VisualStudio.Shell.ProvideObject(typeof(MainPropertyPage), RegisterUsing = RegistrationMethod.CodeBase)]
    [Microsoft.VisualStudio.Shell.ProvideObject(typeof(GeneralSolutionOptionsPage),
        RegisterUsing = RegistrationMethod.CodeBase)]
    [Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, true)]
    [Microsoft.VisualStudio.Shell.ProvideProfile(typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, true)]
    [Microsoft.VisualStudio.Shell.ProvideToolWindow(typeof(AssistantToolWindow), Transient = true, MultiInstances = false,
        Orientation = ToolWindowOrientation.Right, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26", Style = VsDockStyle.Float)]
    [Microsoft.VisualStudio.Shell.ProvideToolWindow(typeof(LearningHubToolWindow),
        Style = VsDockStyle.Tabbed, Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}", MultiInstances = false)]
    [Microsoft.VisualStudio.Shell.ProvideToolWindow(typeof(MetricsToolWindow), Style = VsDockStyle.Tabbed,
        Window = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}", MultiInstances = false)]
    [Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(CeipOptionsPage), "PostSharp", "Feedback", 0, 0, false)]
    [Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(LicensingOptionsPage), "PostSharp", "License", 0, 0, false)]
    [Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(CodeActionsPage), "PostSharp", "Code Actions", 0, 0, false)]
    [Microsoft.VisualStudio.Shell.ProvideToolWindow(typeof(AspectExplorerToolWindow), Style = VsDockStyle.Tabbed,
        Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}", MultiInstances = false)]
    [Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(ProblemReportingOptionsPage), "PostSharp", "Error Reporting",
        0, 0, false)]
    [Microsoft.VisualStudio.Shell.ProvideOptionPage(typeof(CompiledImagesOptionsPage), "PostSharp", "Compiled Images", 0,
        0, false)]
    [Microsoft.VisualStudio.Shell.InstalledProductRegistration("#110",
        "#112",
        "6.7.7.0", IconResourceID = 400)]
    [Guid("A3BC2802-87E4-4BFA-B3B4-169728639FB2")]
    public sealed partial class PostSharpPackage :
        Microsoft.VisualStudio.Shell.Package,
        IVsShellPropertyEvents,
        IAttachable,
        IThreadAware
    {
        // Returns true both on full success and when per-user extensions are disabled. It returns
        // false only when an exception was caught. OnIdeInitializedDelayedAsync uses the result to
        // choose between an error trace and the profile dump.
        private async Task<bool> InitializePackageAsync()
        {
            try {
                TraceUtility.TraceInformation("IDE Initialized.");
                // DTE may already have been obtained. It is requested again through the async
                // service provider only when it is still null.
                if (dte == null) {
                    TraceUtility.TraceInformation("2nd attempt to initialize DTE.");
                    this.dte = await this.asyncServiceProvider.GetServiceSafelyAsync<SDTE, DTE2>();
                }

                // This one synchronous provider, built from DTE's OLE service provider, is shared
                // by the message box handler, the task provider and the package utils created
                // below.
                syncServiceProvider = new ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
                errorMessageBoxHandler = new ErrorMessageBoxHandler(syncServiceProvider);
                // The handler is subscribed before the remaining steps run, so user-viewable
                // exceptions raised later can reach a message box.
                ExceptionHandler.ShowUserViewableException += errorMessageBoxHandler.OnShowUserViewableException;

                this.TaskProvider = new TaskProvider(syncServiceProvider);

                packageUtils = new PostSharpPackageUtils(syncServiceProvider);
                // This early return is a stop, not a failure: the caller still logs profile data.
                // Services are not awaited, no commands are registered, and mainMenuCommand is
                // never made visible.
                if (!packageUtils.PerUserExtensionsEnabled) {
                    TraceUtility.TraceInformation(
                        "Per-user extensions disabled. Interrupting delayed initialization of PostSharpPackage.");
                    return true;
                }

                // The service providers are published before waiting on the imported services. The
                // wait uses the package's DisposalToken.
                await ServiceProviderFactory.SetServiceProviderAsync(asyncServiceProvider, syncServiceProvider);
                await this.services.WhenInitializedAsync(this.DisposalToken);

                container =
                    await this.asyncServiceProvider.GetServiceSafelyAsync<SComponentModel, IComponentModel>();

                MetricsUtilities.SetVisualStudioVersion(DteHelpers.VisualStudioVersion);
                MetricsUtilities.SetVisualStudioEdition(dte.Edition);

                this.InitializeTraceListener();
                // Auto-start services are started before the SolutionOpened subscription and
                // before the IDE-initialized notification is raised.
                this.StartAutoStartServices();

                this.services.SolutionWatcher.SolutionOpened += this.OnSolutionOpened;
                this.InvokeOnIdeInitialized();

                // The Learning Hub check runs here only when DTE reports a Solution object.
                // StartOpenLearningToolWindow itself decides whether anything opens.
                if (dte.Solution != null) {
                    this
                        .StartOpenLearningToolWindow();
                }

                // Commands are registered only after the imported services are ready, because
                // their handlers and status queries read services.
                await this.InitializeCommandsAsync();
                await this.OnIdeInitializedExAsync();

                this.RegisterNuGetSource();
                // This runs only if every earlier step succeeded. mainMenuCommand is still null if
                // IMenuCommandService could not be obtained.
                if (this.mainMenuCommand != null) {
                    this.mainMenuCommand.Visible = true;
                }
            }
            catch (Exception e) {
                // The error is both reported and passed to ServiceProviderFactory.SignalError. The
                // method then returns false instead of rethrowing.
                ExceptionHandler.OnException(e);
                ServiceProviderFactory.SignalError(e);
                return false;
            }

            return true;
        }

        // Registers every PostSharp menu command on the OleMenuCommandService. If that service
        // cannot be obtained, it only traces an error, and mainMenuCommand stays null. The body is
        // synchronous: awaiting Task.CompletedTask finishes at once.
        private async Task InitializeCommandsAsync()
        {
            var service = this.GetServiceSafely<IMenuCommandService, OleMenuCommandService>();

            if (service != null) {
                // The main menu entry has a handler that does nothing. Only its Visible flag is
                // changed later, in InitializePackageAsync.
                this.mainMenuCommand = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    4129u,
                    (s, e) => { });

                service.AddCommand(mainMenuCommand);

                // aspect explorer
                menuItemAspectExplorer = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    257u,
                    ShowAspectExplorerActionMenuHandler);

                service.AddCommand(menuItemAspectExplorer);

                // metrics
                menuItemMetrics = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    259u,
                    ShowMetricsActionMenuHandler);

                service.AddCommand(menuItemMetrics);

                // learn
                learnPostSharpMenuItem = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    258u,
                    ShowLearnToolboxActionMenuHandler);

                service.AddCommand(learnPostSharpMenuItem);

                // show options
                menuItemShowOptions = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    288u,
                    ShowGeneralOptionPageMenuHandler);

                service.AddCommand(menuItemShowOptions);

                // This command uses a different command set from the others. The fourth argument
                // is the status query that sets Visible before the command is shown.
                var projectAddCommand = MenuUtils.CreateMenuCommand(
                    GuidList.guidDynamicMenuDevelopmentCmdSet,
                    14u,
                    (s, e) => this.AddPostSharpToProjectAction(),
                    this.QueryStatusForAddPostSharpToProjectAction);
                service.AddCommand(projectAddCommand);

                // Visibility depends on QueryStatusForAddAspectAction, which checks the active
                // document and the caret position.
                var addAspectCommand = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    1536u,
                    this.AddAspectAction,
                    this.QueryStatusForAddAspectAction);

                service.AddCommand(addAspectCommand);

                var policyAddCommand = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    1280u,
                    this.AddPolicyToProjectAction,
                    this.QueryStatusForAddPolicyToProjectAction);
                service.AddCommand(policyAddCommand);

                var addPolicyToSolutionCommand = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    1281u,
                    this.AddPolicyToSolutionAction,
                    this.QueryStatusForAddPolicyToSolutionAction);
                service.AddCommand(addPolicyToSolutionCommand);

                // The commands from 12289 onward reuse the single variable named command, because
                // they are not referenced again after being added.
                MenuCommand command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12289u,
                    this.OnOpenOptionDialogCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12290u,
                    this.OnOpenDocumentationCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12291u,
                    this.OnOpenSamplesCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12292u,
                    this.OnOpenBlogCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12293u,
                    this.OnOpenStackOverflowCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12294u,
                    this.OnOpenCommercialSupportCommand);

                service.AddCommand(command);

                // Purchase is the only one of these link commands that has a before-status
                // callback, so its state can change on each query.
                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12295u,
                    this.OnPurchaseCommand,
                    this.OnBeforeStatusPurchaseCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12296u,
                    this.OnOpenFollowOnTwitterCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12297u,
                    this.OnOpenSendSmileCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12304u,
                    this.OnOpenSendFrownCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12305u,
                    this.OnOpenSendFacepalmCommand);

                service.AddCommand(command);

                command = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    12306u,
                    this.OnOpenUserVoiceCommand);

                service.AddCommand(command);
            }
            else {
                // Without the service, no command exists at all, and the main menu stays hidden.
                TraceUtility.TraceError("Cannot get IMenuCommandService for PostSharpPackage.");
            }

            await Task.CompletedTask;
        }
    }
}
