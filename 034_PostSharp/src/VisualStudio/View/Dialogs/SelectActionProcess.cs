/*
 * Runs a wizard where the user picks one quick action from a sorted list and then continues into
 * pages for that choice. GetPartsAsync supplies the single selection page.
 * BranchToQuickActionAsync stores the choice, raises SelectedActionChanged, and branches the
 * controller into an optional package-upgrade step followed by the action's own page.
 * GetTasksAsync then hands progress reporting to the stored action.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    public class SelectActionProcess : IWizardProcess, IProgressTaskProvider
    {
        /// <summary>
        /// The selection page receives this process and the shared options, so it can call back
        /// into BranchToQuickActionAsync.
        /// </summary>
        public Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
        {
            return Task.FromResult(
                new List<IWizardPart>()
                {
                    new SelectActionPage(controller, this, this.options)
                }.ToArray());
        }

        [Reference]
        private readonly QuickActionContext context;

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        public ImmutableList<IQuickActionInstance> QuickActions { get; } 

        [Reference]
        private readonly SelectActionOptions options;

        [Reference] private QuickActionInstance selectedQuickActionInstance;

        public async Task BranchToQuickActionAsync(IWizardController controller, IQuickActionInstance selectedAction,
            System.Threading.CancellationToken cancellationToken)
        {
            // The as cast gives null for an instance that is not a QuickActionInstance; the event
            // still fires, but no branch is taken.
            this.selectedQuickActionInstance = selectedAction as QuickActionInstance;
            SelectedActionChanged?.Invoke(this, EventArgs.Empty);

            if (this.selectedQuickActionInstance != null)
            {
                var parts = new List<IWizardPart>();

                var requiredVersion = this.selectedQuickActionInstance.Parent.RequiredVersion;
                // Upgrade pages are considered only when the action's parent declares a required
                // version and the context has target projects.
                if( requiredVersion != null && this.context.HasTargetProject )
                {
                    var projects = this.context.TargetProjects.ToList();
                    var upgradePackageProcess = UpgradePackageProcess.Create( projects, requiredVersion, await this.nuGetService.GetValueAsync( cancellationToken ) );
                    // Create can return null, and then no upgrade pages are added.
                    if( upgradePackageProcess != null )
                    {
                        parts.AddRange( await upgradePackageProcess.GetPartsAsync( controller ) );
                    }
                }

                var instanceUserInterface = this.selectedQuickActionInstance.GetUserInterface();
                if( instanceUserInterface != null )
                {
                    parts.Add( await instanceUserInterface.ToWizardPartAsync( controller ) );
                }

                // Upgrade pages come before the action's own page because they were added to the
                // list first.
                await controller.BranchAsync( parts.ToArray() );
            }
        }
        
        public QuickActionInstance SelectedAction => this.selectedQuickActionInstance;

        public event EventHandler SelectedActionChanged;

        /// <summary>
        /// The NuGet service is awaited only when an upgrade step is being built.
        /// </summary>
        private readonly AsyncRef<INuGetService> nuGetService = AsyncRef<INuGetService>.Service<INuGetService>();

        public SelectActionProcess(
            QuickActionContext context,
            [Required, ItemRequired] IEnumerable<IQuickActionInstance> actions,
            SelectActionOptions options)
        {
            actions.RequireNotNull( nameof(actions) );
            this.context = context.RequireNotNull( nameof(context) );
            this.options = options.RequireNotNull( nameof(options) );
            
            // The actions are sorted once here with the shared comparer and stored as an immutable
            // list, so the order stays fixed for the page.
            this.QuickActions = actions.OrderBy( _ => _, QuickActionInstanceComparer.Instance).ToImmutableList();
        }

        /// <summary>
        /// Expects BranchToQuickActionAsync to have stored a non-null selection first; otherwise
        /// this dereferences null.
        /// </summary>
        public Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, System.Threading.CancellationToken cancellationToken) =>
            this.selectedQuickActionInstance.GetTasksAsync( acceptCache, cancellationToken );
    }
}
