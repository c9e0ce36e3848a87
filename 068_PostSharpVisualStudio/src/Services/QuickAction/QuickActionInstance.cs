/*
 * Runs one quick action against a given context. Invoke builds a list of wizard processes: a NuGet
 * package upgrade when the target projects need the parent's required version, then any
 * configuration page a subclass supplies. If there is such a page, a pending upgrade or a
 * long-running task, a progress step is added and a modal wizard is queued on the GUI thread.
 * Otherwise the tasks from GetTasks run one after another on the calling thread. When the wizard
 * reports success, or the silent run finishes uncancelled, the assistant tool window opens with
 * content from PopulateAssistantTasks.
 */
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.AutoUi;
using PostSharp.Settings.Wizard.Navigation;
using PostSharp.Settings.Wizard.Pages;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.WPF.Common.Data;
using System;
using System.Collections.Generic;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard.Utility;
using PostSharp.VisualStudio.Services.Nuget;
using System.Threading;
using System.Linq;
using PostSharp.VisualStudio.Common;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Interop;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Aggregatable, Immutable]
    public abstract class QuickActionInstance : IQuickActionInstance, IProgressTaskProvider
    {
        /// <summary>
        /// Wrapping the state in Lazy keeps the virtual CreateState from being called inside this
        /// base constructor, so an override can run once the derived object is fully built.
        /// </summary>
        [Reference] readonly Lazy<QuickActionInstanceState> state;

        protected QuickActionInstance(QuickAction parent, QuickActionContext context)
        {
            this.Parent = parent;
            this.Context = context;
            // Fills the MEF imports of this instance, including those declared on derived classes,
            // through the parent rule's composition service.
            parent.Rule.CompositionService.SatisfyImportsOnce(this);
            this.state = new Lazy<QuickActionInstanceState>(this.CreateState);
        }

        IQuickAction IQuickActionProperties.QuickAction => this.Parent;

        [Reference]
        public QuickActionContext Context { get; private set; }
        [Reference]
        public QuickAction Parent { get; private set; }
        public virtual float Priority => this.Parent.Priority;
        public virtual string Caption => this.Parent.Caption;

        public virtual string Description => this.Parent.Description;

        public virtual bool HasDialog => false;

        public virtual bool IsEnabled => this.Parent.IsEnabled;
        /// <summary>
        /// Always true for every instance.
        /// </summary>
        public bool IsInvokeSupported => true;

        protected virtual QuickActionInstanceState CreateState()
        {
            return new QuickActionInstanceState();
        }
        public QuickActionInstanceState State => this.state.Value;


        /// <summary>
        /// Invokes the <seealso cref="QuickActionInstance"/>.
        /// </summary>
        /// <param name="cancellationToken"></param>
        public virtual void Invoke(CancellationToken cancellationToken)
        {
            MetricsUtilities.ReportFeatureUsage(Parent.GetType().Name);

            List<IWizardProcess> wizardProcesses = new List<IWizardProcess>();

            // An upgrade is only considered when there are target projects and the parent declares
            // a required version. The process itself then decides, through IsRequired, whether it
            // is added.
            if (Context.TargetProjects.Count > 0 && Parent.RequiredVersion != null)
            {
                UpgradePackageProcess upgradePackageProcess = new UpgradePackageProcess(Context.TargetProjects, this.Parent.RequiredVersion, this.Parent.NugetPackageService);
                if (upgradePackageProcess.IsRequired)
                    wizardProcesses.Add(upgradePackageProcess);
            }


            // Given priority to user interface, if it exists
            IWizardProcess userInterface = this.GetUserInterface();

            // In the configuration-page branch this instance is the progress provider, so the
            // progress step gets its tasks from GetTasks only after the user has gone through the
            // page. In that branch tasksCollection stays null.
            IProgressTaskProvider progressProvider = null;
            bool showSummaryWindow = false;
            ProgressTaskCollection tasksCollection = null;
            if (userInterface != null)
            {
                wizardProcesses.Add(userInterface);
                showSummaryWindow = true;
                progressProvider = this;
            }
            else
            {
                // Invoke passes true for acceptCache here.
                tasksCollection = new ProgressTaskCollection(GetTasks(true).ToList());

                // Any long-running step, or an upgrade step to run first, moves the whole run into the
                // progress window; otherwise every step runs silently on the calling thread.
                if (tasksCollection.Any((task) => task.IsLongRunning) || wizardProcesses.Count > 0)
                {
                    showSummaryWindow = true;
                    progressProvider = tasksCollection;
                }
            }

            // Ok, now open window
            if (showSummaryWindow)
            {
                // Added last so the upgrade and configuration pages come before the progress step.
                wizardProcesses.Add(new ProgressProcess(progressProvider, true, true) { CompletedMessage = "The project has been successfully modified." });
                this.OpenWizard(wizardProcesses);
            }
            else
            {
                // Execute each individual step silently and sequentially
                try
                {
                    // Only reached when no wizard is shown, which happens only in the no-page
                    // branch, so tasksCollection is set.
                    foreach (IProgressTask task in tasksCollection)
                    {
                        // Checked before each task, so a cancellation between steps stops the run
                        // before the next step starts.
                        cancellationToken.ThrowIfCancellationRequested();
                        task.Execute(NullProgressTaskObserver.Instance, cancellationToken)
                            .GetAwaiter().GetResult(); // Cannot use .Wait because it wraps all exceptions into AggregateException.
                    }

                    // If this task was not canceled explicitly, we can notify that it has succeeded
                    this.OpenAssistToolWindow();
                }
                catch (OperationCanceledException)
                {
                    // We don't care about opening the assist window
                }
            }
        }

        private void OpenAssistToolWindow()
        {
            // Without an assistant service nothing is shown.
            if (Parent.AssistantService != null)
            {
                // Open assistant window depending on configuration                    
                var assistantContent = new AssistantContent(this.Caption);
                this.PopulateAssistantTasks(assistantContent);
                // The content is frozen after it is populated and before it is checked for
                // emptiness. An empty result opens no window.
                Post.Cast<AssistantContent, IFreezable>(assistantContent).Freeze();

                if (!assistantContent.IsEmpty)
                {
                    this.Parent.AssistantService.OpenAssistToolWindow(assistantContent);
                }
            }
        }

        /// <summary>
        /// Displays a wizard window.
        /// </summary>
        private void OpenWizard(List<IWizardProcess> wizardProcesses)
        {
            // BeginInvoke queues the work on the GUI thread, so Invoke returns before the wizard
            // is shown.
            GuiThreadHelper.BeginInvoke(() =>
            {
                // The assistant window opens only when the modal wizard returns true.
                if (this.OpenWizardWindow(wizardProcesses))
                {
                    this.OpenAssistToolWindow();
                }
            });
        }

        private bool OpenWizardWindow(List<IWizardProcess> wizardProcesses)
        {
            VsWizardWindow wizardWindow = new VsWizardWindow(wizardProcesses) { Title = Parent.Caption };
            // A null dialog result is treated as false.
            return wizardWindow.ShowModal().GetValueOrDefault();
        }

        /// <summary>
        /// Gets the <see cref="IWizardProcess"/> (if any) to display to the user for configuration.
        /// </summary>
        public virtual IWizardProcess GetUserInterface()
        {
            // A null result means there is no configuration page, and Invoke takes the task-based
            // path.
            return null;
        }

        /// <summary>
        /// Gets the instructions for creating or correcting aspects in code.
        /// </summary>
        public virtual void PopulateAssistantTasks(AssistantContent assistantContent)
        {
            // By default this defers entirely to the parent quick action.
            this.Parent.PopulateAssistantTasks(assistantContent);
        }

        /// <summary>
        /// Supplies the steps that do the work. Invoke enumerates them itself on the silent path,
        /// and the progress step enumerates them through this provider on the configuration-page
        /// path.
        /// </summary>
        public abstract IEnumerable<IProgressTask> GetTasks(bool acceptCache);

        [Immutable]
        class NullProgressTaskObserver : IProgressTaskObserver
        {
            /// <summary>
            /// This shared instance is used for the silent run. Any status text it receives is
            /// discarded.
            /// </summary>
            public static readonly NullProgressTaskObserver Instance = new NullProgressTaskObserver();

            public void SetStatusText(string status)
            {

            }
        }
    }
}
