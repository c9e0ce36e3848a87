/*
 * Runs a quick action for the current context. It reports feature usage, adds a package-upgrade
 * wizard step when the action requires a version and a target project exists, and then either
 * shows a modal wizard ending in a progress step or runs the action's tasks silently. After the
 * wizard succeeds or the silent tasks finish, it builds assistant content and opens the assistant
 * tool window if that content is not empty. Subclasses supply tasks through GetTasksAsync, and may
 * supply a dialog step through GetUserInterface and custom state through CreateState.
 */
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;

#pragma warning disable 649

namespace PostSharp.VisualStudio.Services.QuickAction
{

    /// <summary>
    /// Base class for the <see cref="IQuickActionInstance"/> interface.
    /// </summary>
    [Immutable]
    public abstract class QuickActionInstance : IQuickActionInstance, IProgressTaskProvider
    {
        /// <summary>
        /// Deferring through Lazy keeps the virtual CreateState from being called in the base
        /// constructor, so an override runs only on the first read of State.
        /// </summary>
        [Reference]
        private readonly Lazy<QuickActionInstanceState> state;

        [Reference]
        private IAssistantService assistantService;

        /// <summary>
        /// Awaited only when an upgrade step is considered, so the NuGet service is not resolved
        /// for actions without a required version.
        /// </summary>
        private AsyncRef<INuGetService> nuGetService;

        protected QuickActionInstance(QuickAction parent, QuickActionContext context)
        {
            this.Parent = parent;
            this.Context = context;
            this.state = new Lazy<QuickActionInstanceState>(this.CreateState);
        }

        [Reference]
        public QuickActionContext Context { get; }

        [Reference]
        public QuickAction Parent { get; }

        IQuickAction IQuickActionProperties.QuickAction => this.Parent;

        /// <inheritdoc />
        public virtual float Priority => this.Parent.Priority;

        /// <inheritdoc />
        public virtual string Caption => this.Parent.Caption;

        /// <inheritdoc />
        public virtual string Description => this.Parent.Description;

        /// <inheritdoc />
        public virtual bool HasDialog => false;

        /// <inheritdoc />
        public virtual bool IsEnabled => this.Parent.IsEnabled;


        protected virtual QuickActionInstanceState CreateState()
        {
            return new QuickActionInstanceState();
        }

        public QuickActionInstanceState State => this.state.Value;


        /// <inheritdoc />
        public virtual async Task InvokeAsync(CancellationToken cancellationToken)
        {
            MetricsUtilities.ReportFeatureUsage(this.Parent.GetType().Name);

            List<IWizardProcess> wizardProcesses = new List<IWizardProcess>();

            // An upgrade step needs both a target project and a required version; Create may
            // return null, and then no step is added.
            if (this.Context.HasTargetProject && this.Parent.RequiredVersion != null)
            {
                // Add the wizard process that upgrades the package version
                IList<PsProjectInfo> projects = this.Context.TargetProjects.ToList();
                Version requiredVersion = this.Parent.RequiredVersion;
                UpgradePackageProcess wizardProcess =
                    UpgradePackageProcess.Create(projects, requiredVersion, await this.nuGetService.GetValueAsync(cancellationToken));
                if (wizardProcess != null)
                {
                    wizardProcesses.Add(wizardProcess);
                }
            }

            // Put the main wizard process
            IWizardProcess userInterface = this.GetUserInterface();

            // Example: no dialog, two short tasks and no upgrade step leave hasUserInterface
            // false, so the tasks run silently; one long-running task or an upgrade step switches
            // to the wizard instead.
            IProgressTaskProvider taskProvider = null;
            bool hasUserInterface = false;

            ProgressTaskCollection taskCollection = null;
            if (userInterface != null)
            {
                wizardProcesses.Add(userInterface);
                hasUserInterface = true;
                // This instance serves as the task provider because it implements
                // IProgressTaskProvider; its tasks are not fetched at this point.
                taskProvider = this;
            }
            else
            {
                // Tasks are fetched with acceptCache set to true and materialized, so the same
                // list is both checked for long-running tasks and executed.
                taskCollection = new ProgressTaskCollection(
                        (await this.GetTasksAsync(true, cancellationToken)).ToList());

                if (taskCollection.Any(task => task.IsLongRunning) || wizardProcesses.Count > 0)
                {
                    hasUserInterface = true;
                    taskProvider = taskCollection;
                }
            }


            // Execute
            if (hasUserInterface)
            {
                // The progress step is always appended last, after any upgrade and dialog steps.
                wizardProcesses.Add(new ProgressProcess(taskProvider, true, true)
                {
                    CompletedMessage = "The project has been successfully modified."
                });

                await this.OpenWizardAsync(wizardProcesses);
            }
            else
            {
                try
                {
                    // Cancellation is checked before each task; an OperationCanceledException ends
                    // the loop and is swallowed, while other exceptions propagate to the caller.
                    foreach (IProgressTask task in taskCollection)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await task.ExecuteAsync(NullProgressTaskObserver.Instance, cancellationToken);
                    }

                    // Reached only after every task has completed.
                    await this.OpenAssistToolWindowAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // In case of cancellation, we return without exception.
                }
            }
        }

        private async Task OpenAssistToolWindowAsync(CancellationToken cancellationToken)
        {
            AssistantContent assistantContent = new AssistantContent(this.Caption);
            this.PopulateAssistantTasks(assistantContent);
            assistantContent.Freeze();

            // Content with nothing in it opens no tool window.
            if (!assistantContent.IsEmpty)
            {
                await this.assistantService.OpenAssistToolWindowAsync(assistantContent, cancellationToken);
            }
        }

        /// <summary>
        /// No token reaches this path, so the assistant window is opened with
        /// CancellationToken.None.
        /// </summary>
        [NoThreadMonitoring]
        private async Task OpenWizardAsync(List<IWizardProcess> wizardProcesses)
        {
            // The assistant window opens only when the wizard reports success.
            if (this.OpenWizardWindow(wizardProcesses))
            {
                await this.OpenAssistToolWindowAsync(CancellationToken.None);
            }
        }

        private bool OpenWizardWindow(List<IWizardProcess> wizardProcesses)
        {
            VsWizardWindow window = new VsWizardWindow(wizardProcesses);
            window.Title = this.Parent.Caption;
            bool? result = window.ShowModal();

            // A null dialog result counts as failure.
            return result.GetValueOrDefault();
        }

        /// <summary>
        /// Returning null means no dialog step; the action then decides between silent execution
        /// and the progress wizard.
        /// </summary>
        public virtual IWizardProcess GetUserInterface()
        {
            return null;
        }

        /// <summary>
        /// By default the assistant content comes from the parent quick action.
        /// </summary>
        public virtual void PopulateAssistantTasks(AssistantContent assistantContent)
        {
            this.Parent.PopulateAssistantTasks(assistantContent);
        }

        /// <inheritdoc />
        public abstract Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, CancellationToken cancellationToken);

        /// <summary>
        /// Discards status updates, so tasks run silently without a progress display.
        /// </summary>
        [Immutable]
        private class NullProgressTaskObserver : IProgressTaskObserver
        {
            public static readonly NullProgressTaskObserver Instance = new NullProgressTaskObserver();
            
            public void SetStatusText(string status)
            {
            }
        }
    }
}
