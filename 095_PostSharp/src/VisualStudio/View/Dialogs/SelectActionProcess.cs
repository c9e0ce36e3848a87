/*
 * Drives the wizard step where a quick action is chosen. It holds the sorted candidate actions and
 * supplies the selection page. When that page moves on, it records the chosen action and branches
 * the wizard into an optional package-upgrade step, followed by the action's own user interface.
 * As a progress task provider, it then delegates task creation to the recorded action.
 */
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.Win32;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services.AddPackage;
using PostSharp.VisualStudio.Services.Nuget;
using PostSharp.VisualStudio.Services.SourceImpact;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    public class SelectActionProcess : IWizardProcess, IProgressTaskProvider
    {
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        public ImmutableList<IQuickActionInstance> QuickActions { get; private set; }

        [Reference] private readonly QuickActionContext context;
        [Reference] private readonly SelectActionOptions options;

        [Reference] private QuickActionInstance selectedQuickActionInstance;

        protected SelectActionProcess([Required] QuickActionContext context, [Required] IEnumerable<IQuickActionInstance> actions, [Required] SelectActionOptions options)
        {
            this.context = context;
            this.options = options;
            // Actions are sorted once here with QuickActionInstanceComparer. The private setter is
            // assigned nowhere else, so the page always lists them in this order.
            this.QuickActions = 
                Enumerable.OrderBy(actions, instance => instance, new QuickActionInstanceComparer()).ToImmutableList();
        }

        public IWizardPart[] GetParts(IWizardController controller)
        {
            return new List<IWizardPart>()
            {
              new SelectActionPage(   controller, this, options ),
            }.ToArray();
        }

        public void BranchToQuickAction(IWizardController controller, IQuickActionInstance selectedAction)
        {
            // The 'as' cast turns a null selection, or one that is not a QuickActionInstance, into
            // null. The event still fires, but no branch is made.
            this.selectedQuickActionInstance = selectedAction as QuickActionInstance;
            this.SelectedActionChanged?.Invoke(this, EventArgs.Empty);

            if (this.selectedQuickActionInstance != null)
            {
                var parts = new List<IWizardPart>();
                var requiredVersion = this.selectedQuickActionInstance.Parent.RequiredVersion;
                // An upgrade step is only considered when the action's parent declares a required
                // version and there is at least one target project. UpgradePackageProcess then
                // decides through IsRequired whether its parts are added.
                if (requiredVersion != null && this.context.TargetProjects.Count > 0)
                {
                    var upgradeProcess = new UpgradePackageProcess(this.context.TargetProjects, requiredVersion, this.selectedQuickActionInstance.Parent.NugetPackageService);
                    if (upgradeProcess.IsRequired)
                    {
                        parts.AddRange(upgradeProcess.GetParts(controller));
                    }
                }
                
                
                var process = this.selectedQuickActionInstance.GetUserInterface();
                if (process != null)
                {
                    parts.Add(process.ToWizardPart(controller));
                }
                // Branches even when both optional steps were skipped, passing an empty array.
                controller.Branch(parts.ToArray());
            }
        }

        public event EventHandler SelectedActionChanged;

        public QuickActionInstance SelectedAction => this.selectedQuickActionInstance;

        public IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            // Reads the action recorded by BranchToQuickAction, so it expects a selection to have
            // been branched to first.
            return this.selectedQuickActionInstance.GetTasks(acceptCache);
        }
    }
}
