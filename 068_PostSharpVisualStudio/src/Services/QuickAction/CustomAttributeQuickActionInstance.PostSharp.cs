using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Tasks;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using TextModel = Microsoft.VisualStudio.Text.Editor;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public partial class CustomAttributeQuickActionInstance
    {
        private ICompositionService CreateCompositionService()
        {
            return this.GetCompositionService();
        }

        private InstallPackageProcess CreateInstallPackageProcess()
        {
            // The request method is passed as a delegate, so the process computes its package list
            // when it needs it rather than at construction.
            return new InstallPackageProcess(this.GetInstallPackageRequests, this.parent.PackageService);
        }


        /// <summary>
        /// This task is hidden from the user and only collapses Solution Explorer. It reports no
        /// progress.
        /// </summary>
        [Immutable]
        private class CollapseSolutionHiearchyTask : IProgressTask, IHideable
        {
            private readonly IServiceProvider serviceProvider;

            /// <summary>
            /// Gets the caption of the task.
            /// </summary>
            public string Caption {get;}

            /// <summary>
            /// Gets a value indicating whether the task is long-running.
            /// </summary>
            public bool IsLongRunning {get;}

            /// <summary>
            /// Executes the task.
            /// </summary>
            /// <param name="observer">An observer object whom to notify about progress.</param>
            /// <param name="cancellationToken">A <see cref="CancellationToken" /> whose request for cancellation shall be noticed by the task and cause it to exit promptly.</param>
            /// <returns>A <see cref="Task" /> representing the execution of the task.</returns>
            public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                // Get the solution service.
                var solutionService = (IVsSolution) ServiceProviderHelper.GetServiceChecked(this.serviceProvider, typeof(SVsSolution));
                // A missing service ends the task as successful. Collapsing is cosmetic and must
                // not fail the action.
                if (solutionService == null)
                {
                    return Task.FromResult(true);
                }

                // Get the VS services.
                var solutionExplorerWindow = VsShellUtilities.GetUIHierarchyWindow(this.serviceProvider, new Guid("3AE79031-E1BC-11D0-8F78-00A0C9110057"));
                // The same applies when the hierarchy window cannot be found: the task completes
                // successfully without collapsing anything.
                if (solutionExplorerWindow == null)
                {
                    return Task.FromResult(true);
                }

                var projects = solutionService.GetAllProjects();

                foreach (var project in projects)
                {
                    // Collapsing starts at each project's root item and recurses over the whole
                    // tree.
                    this.CollapseHierarchy(project, VSConstants.VSITEMID_ROOT, solutionExplorerWindow);
                }

                return Task.FromResult(true);
            }


            private void CollapseHierarchy(IVsHierarchy hierarchy, uint itemId, IVsUIHierarchyWindow hierarchyWindow)
            {
                // Only expandable items are collapsed and descended into, so leaf items stop the
                // recursion.
                if (hierarchy.IsExpandable(itemId))
                {
                    hierarchyWindow.ExpandItem((IVsUIHierarchy)hierarchy, itemId,
                                               EXPANDFLAGS.EXPF_CollapseFolder);

                    // Children are walked as visible items, collapsing each subtree depth-first
                    // until the NIL sentinel ends the sibling chain.
                    var childItemId = hierarchy.GetFirstVisibleChildId(itemId);

                    while (childItemId != VSConstants.VSITEMID_NIL)
                    {
                        this.CollapseHierarchy(hierarchy, childItemId, hierarchyWindow);
                        childItemId = hierarchy.GetNextVisibleSibling(childItemId);
                    }
                }
            }

            /// <summary>
            /// Determines whether the task should be visible by the user.
            /// </summary>
            public bool IsHidden { get; }

            /// <summary>
            /// Initializes a new instance of the <see cref="CollapseSolutionHiearchyTask" /> class.
            /// </summary>
            public CollapseSolutionHiearchyTask(IServiceProvider serviceProvider)
            {
                this.Caption = "Collapse Solution hieararchy";
                // Hidden, so the progress UI does not list this step among the user-visible tasks.
                this.IsHidden = true;

                this.serviceProvider = serviceProvider;
            }
        }
    }
}
