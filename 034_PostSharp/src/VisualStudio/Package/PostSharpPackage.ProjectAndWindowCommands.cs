/*
 * Implements the handlers and status queries for project and window commands. Status callbacks set
 * Visible from the current selection or the active document. Action handlers resolve that
 * selection and pass the work to services or tool windows. To find the selected project, the code
 * asks the shell's monitor-selection service for the current hierarchy, then maps it to a
 * PsProjectInfo through the workspace solution. Exceptions in the handlers are posted to telemetry
 * rather than thrown. The package also watches the shell's zombie property so that it can start
 * IDE initialization once the shell is ready.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Operations;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.Options.General;
using PostSharp.VisualStudio.View.PropertyPages;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licensing;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View;
using Task = System.Threading.Tasks.Task;
using PostSharp.VisualStudio.View.AspectExplorer;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents
    {
        /// <summary>
        /// Does nothing when no supported, non-shared project is selected. AddPolicyActionImplAsync
        /// is started without awaiting it.
        /// </summary>
        private void AddPolicyToProjectAction(object sender, EventArgs e)
        {
            try
            {
                var selectedProject = GetSelectedProject();
                if (selectedProject == null)
                {
                    return;
                }

                // build quick action context
                var context = this.services.QuickActionContextFactory.Create(selectedProject);
                AddPolicyActionImplAsync(context);

            }
            catch (Exception exception)
            {
                PostSharpPackage.PostTelemetry(exception);
            }
        }

        /// <summary>
        /// Returns null, with a trace, in two cases: DTE reports no active document name, or the
        /// document table does not know that document. QueryStatusForAddAspectAction hides the
        /// command in both cases.
        /// </summary>
        private PsDocumentInfo GetActiveDocumentInfo()
        {
            if (string.IsNullOrEmpty(dte.GetActiveDocumentFullName()))
                {
                TraceUtility.TraceInformation("Cannot retrieve active document FullName");
                return null;
            }

            var docInfo = services.DocumentTable.GetDocumentInfo(dte.ActiveDocument.FullName);
            if (docInfo == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", dte.ActiveDocument.FullName);
                return null;
            }

            return docInfo;
        }

        /// <summary>
        /// The handler returns as soon as AddAspectActionAsync has started. That task's result and
        /// any exception it raises stay with the task.
        /// </summary>
        private void AddAspectAction(object sender, EventArgs e)
        {
#pragma warning disable 4014
            // We want to start the task, and we don't have to handle it.
            this.AddAspectActionAsync();
#pragma warning restore 4014
        }

        private void QueryStatusForAddAspectAction(object sender, EventArgs e)
        {
            try
            {
                // The cast throws for a sender of another type, and the catch posts that exception
                // to telemetry. The null check covers only a null sender.
                OleMenuCommand menuCommand = (OleMenuCommand)sender;
                if (menuCommand == null)
                    return;

                PsDocumentInfo documentInfo = GetActiveDocumentInfo();

                if (documentInfo == null)
                {
                    menuCommand.Visible = false;
                    return;
                }

                // Check if we can execute PostSharp task
                menuCommand.Visible = services.AddAspectService.CanAddAspectToCaretPosition(documentInfo);
            }
            catch (Exception exception)
            {
                PostSharpPackage.PostTelemetry(exception);
            }
        }

        /// <summary>
        /// The command is visible only when a supported, non-shared project is selected and
        /// PostSharp is not yet installed in it.
        /// </summary>
        private void QueryStatusForAddPostSharpToProjectAction(object sender, EventArgs e)
        {
            try
            {
                OleMenuCommand menuCommand = (OleMenuCommand)sender;
                if (menuCommand == null)
                    return;

                PsProjectInfo project = GetSelectedProject();

                if (project == null)
                {
                    menuCommand.Visible = false;
                    return;
                }

                // Check if we can execute PostSharp task
                if (services.AddPostSharpService.IsPostSharpInstalled(project))
                {
                    TraceUtility.TraceInformation("PostSharp already added to the selected project.");
                    menuCommand.Visible = false;
                    return;
                }

                // it should be visible
                TraceUtility.TraceInformation("PostSharp can be added to the selected project.");
                menuCommand.Visible = true;
            }
            catch (Exception exception)
            {
                PostSharpPackage.PostTelemetry(exception);
            }

        }

        /// <summary>
        /// Returns null in three cases: nothing is selected, no solution is loaded, or the mapped
        /// project is unsupported or shared. For example, selecting a shared project gives null, so
        /// both the Add PostSharp and policy commands treat it as no selection.
        /// </summary>
        private PsProjectInfo GetSelectedProject()
        {
            IVsHierarchy selectedHierarchy = GetSelectedHierarchy();
            if (selectedHierarchy == null)
            {
                TraceUtility.TraceInformation("GetSelectedHierarchy returned null");
                return null;
            }

            var solution = services.WorkspaceService.Solution;
            if (solution == null)
                return null;

            // Determine PS project corresponding to VS hierarchy.
            var project = solution.Projects[selectedHierarchy];

            // Projects that are not supported or shared are not returned.
            if (project != null && (!project.IsSupported || project.IsShared))
            {
                return null;
            }

            return project;
        }

        /// <summary>
        /// Asks SVsShellMonitorSelection for the current selection and keeps only the hierarchy
        /// pointer. The item ID, multi-select and selection-container outputs are ignored.
        /// ThrowOnFailure turns a failing HRESULT into an exception.
        /// </summary>
        private static IVsHierarchy GetSelectedHierarchy()
        {
            nint pHierarchy;
            uint pdwItemId;
            IVsMultiItemSelect ppMIS;
            nint ppSC;
            ExceptionHandler.ThrowOnFailure(((IVsMonitorSelection)  Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof( SVsShellMonitorSelection ) ) ).GetCurrentSelection(out pHierarchy, out pdwItemId, out ppMIS, out ppSC), "IVsMonitorSelection.GetCurrentSelection");

            if (pHierarchy == IntPtr.Zero)
            {
                TraceUtility.TraceWarning("IVsMonitorSelection.GetCurrentSelection returned NULL.");
                return null;
            }

            // The as operator yields null when the COM object does not implement IVsHierarchy.
            return Marshal.GetTypedObjectForIUnknown(pHierarchy, typeof(IVsHierarchy)) as IVsHierarchy;
        }

        /// <summary>
        /// learningToolWindowOpenedOnce limits this to one opening per package instance. The window
        /// opens when the user flag is set, or when OpenOnStartup is on and the licence is an
        /// evaluation. For example, with OpenOnStartup true, IsEvaluation false and the flag false,
        /// nothing opens.
        /// </summary>
        private void StartOpenLearningToolWindow()
        {
            var options = this.services.LearningHubOptions;

            TraceUtility.TraceInformation("Solution opened. Checking if we should open the Learning toolbox.");
            if (this.learningToolWindowOpenedOnce)
            {
                TraceUtility.TraceInformation("Do not open the learning toolbox because it was already opened in this session.");
                return;
            }

            TraceUtility.TraceInformation("AutoDisplayLearnToolWindowUser={0}, licenseManager", UserSettings.AutoDisplayLearnToolWindowUser);
            if (UserSettings.AutoDisplayLearnToolWindowUser || (options.OpenOnStartup && this.services.LicensingService.IsEvaluation))
            {
                TraceUtility.TraceInformation("Opening the Learning Path tool window.");
                // The user flag is cleared before opening, so a later check will not trigger on it
                // again.
                UserSettings.AutoDisplayLearnToolWindowUser = false;
                // This call is not awaited. The once-flag is set as soon as opening has started.
                this.ShowLearningHubToolWindowAsync();
                this.learningToolWindowOpenedOnce = true;
            }
        }

        /// <summary>
        /// NotImplementedException is ignored without a trace. Every other exception is posted to
        /// telemetry.
        /// </summary>
        private async void ShowLearnToolboxActionMenuHandler(object sender, EventArgs e)
        {
            try
            {
                await this.ShowLearningHubToolWindowAsync();
            }
            catch (NotImplementedException)
            {
            }
            catch (Exception exception)
            {
                PostSharpPackage.PostTelemetry(exception);
            }
        }

        public event EventHandler IdeInitialized;

        private void ShowGeneralOptionPageMenuHandler(object sender, EventArgs e)
        {
            base.ShowOptionPage(typeof(GeneralOptionsPage));
        }

        /// <summary>
        /// RunReviewedLogic requires a non-empty solution. The lambda finds or creates the single
        /// Aspect Explorer instance (ID 0, create set to true) and scopes it to the solution's full
        /// path.
        /// </summary>
        private async void ShowAspectExplorerActionMenuHandler(object sender, EventArgs e)
        {
            try
            {
                // In case the license validation fails all the reviewed logic will continue.
                await this.RunReviewedLogic(QuickActionRequirements.NonEmptySolution,
                                            string.Format(LicensingConstants.AspectExplorerInvokedFromTopMenuMessage),
                                            (quickActionContext) =>
                                            {
                                                WindowPane pane = this.FindToolWindow(typeof(AspectExplorerToolWindow), 0, true);
                                                return AspectExplorerToolWindow.ShowAspectExplorerToolWindow(pane, solutionFilePath: quickActionContext.Solution.DteSolution.FullName);
                                            });
            }
            catch (Exception exception)
            {
                PostSharpPackage.PostTelemetry(exception);
            }
        }

        /// <summary>
        /// Follows the same flow as the Aspect Explorer handler, with the same licensing message
        /// constant, but opens MetricsToolWindow.
        /// </summary>
        private async void ShowMetricsActionMenuHandler(object sender, EventArgs e)
        {
            try
            {
                // In case the license validation fails all the reviewed logic will continue.
                await this.RunReviewedLogic(QuickActionRequirements.NonEmptySolution,
                                            string.Format(LicensingConstants.AspectExplorerInvokedFromTopMenuMessage),
                                            (quickActionContext) =>
                                            {
                                                WindowPane pane = this.FindToolWindow(typeof(MetricsToolWindow), 0, true);
                                                return MetricsToolWindow.ShowMetricsToolWindow(pane, solutionFilePath: quickActionContext.Solution.DteSolution.FullName);
                                            });
            }
            catch (Exception exception)
            {
                PostSharpPackage.PostTelemetry(exception);
            }
        }

        /// <summary>
        /// Waits for the shell to leave its zombie state. When VSSPROPID_Zombie becomes false, it
        /// stops listening through the stored cookie and then runs OnIdeInitialized. Other
        /// properties, and a change to true, are ignored. It returns S_OK unless unadvising throws.
        /// </summary>
        int IVsShellPropertyEvents.OnShellPropertyChange(int propid, object var)
        {
            if (__VSSPROPID.VSSPROPID_Zombie == (__VSSPROPID)propid)
            {
                if (!(bool)var)
                {
                    ExceptionHandler.ThrowOnFailure(this.shell.UnadviseShellPropertyChanges(this.adviseShellPropertyChangesCookie), "IVsShell.UnadviseShellPropertyChanges failed.");
                    // Resetting the cookie to 0 records that the subscription no longer exists.
                    this.adviseShellPropertyChangesCookie = 0;
                    this.OnIdeInitialized();
                }
            }

            return VSConstants.S_OK;
        }


        /// <summary>
        /// Public entry point that forwards the task to AddTask2.
        /// </summary>
        public void AddTask(Microsoft.VisualStudio.Shell.TaskListItem task)
            => this.AddTask2(task);
    }
}
