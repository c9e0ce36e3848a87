/*
 * Groups several quick action instances behind one dialog. GetUserInterface builds a
 * SelectActionProcess over them and subscribes the state object to its SelectedActionChanged
 * event, so the user's choice lands in SelectedQuickActionInstance. GetTasksAsync and
 * PopulateAssistantTasks delegate to that selected instance, so they depend on the dialog having
 * set a choice first.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Quick action instance of <see cref="SelectActionQuickAction"/>.
    /// </summary>
    [Immutable]
    internal partial class SelectActionActionInstance : QuickActionInstance, IQuickActionInstanceGroup
    {
        /// <summary>
        /// The candidates offered by the dialog, also exposed as Children.
        /// </summary>
        [Reference]
        private ImmutableList<QuickActionInstance> quickActionInstances;

        [Reference]
        private SelectActionOptions options;

        /// <inheritdoc />
        protected override QuickActionInstanceState CreateState()
        {
            // Supplies the state subtype that GetUserInterface, GetTasksAsync and
            // PopulateAssistantTasks cast State to.
            return new SelectActionActionInstanceState();
        }

        /// <inheritdoc />
        public override bool HasDialog
        {
            get { return true; }
        }

        /// <inheritdoc />
        public override IWizardProcess GetUserInterface()
        {
            var invokeSelectActionProcess = new SelectActionProcess(this.Context, this.quickActionInstances, this.options);

            // The handler writes the process's SelectedAction into the shared state, which later
            // calls read.
            invokeSelectActionProcess.SelectedActionChanged +=
                ((SelectActionActionInstanceState) this.State).OnSelectedActionChanged;

            return invokeSelectActionProcess;
        }

        /// <inheritdoc cref="IQuickActionInstance"/>
        public override Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, CancellationToken cancellationToken)
        {
            return ((SelectActionActionInstanceState) this.State).SelectedQuickActionInstance.GetTasksAsync(acceptCache, cancellationToken);
        }

        /// <inheritdoc />
        public override void PopulateAssistantTasks(AssistantContent assistantContent)
        {
            var actionInstance = ((SelectActionActionInstanceState) this.State).SelectedQuickActionInstance;
            // The title comes from the selected child's caption and is set before the child fills
            // in its own tasks.
            assistantContent.Title = actionInstance.Caption;
            actionInstance.PopulateAssistantTasks(assistantContent);
        }

        /// <inheritdoc />
        public IEnumerable<IQuickActionInstance> Children => this.quickActionInstances;

    }
}
