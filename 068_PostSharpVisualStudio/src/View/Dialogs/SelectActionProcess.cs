/*
 * Drives a wizard in which the user picks one quick action from a sorted list, then adds the pages
 * that action needs. The first page is a selection page. When a choice is made,
 * BranchToQuickAction records it, raises SelectedActionChanged and branches the controller to an
 * optional package upgrade page followed by the action's parameter page. GetTasks reads the
 * recorded selection, so it expects a selection to have been stored first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    public class SelectActionProcess : IWizardProcess, IProgressTaskProvider
    {
        [Reference] private readonly QuickActionContext context;
        [Reference] private readonly SelectActionOptions options;
        [Reference] private QuickActionInstance selectedQuickActionInstance;

        [Child( ItemsRelationship = RelationshipKind.Observer )]
        public ImmutableList<IQuickActionInstance> QuickActions { get; private set; }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            var parts = new List<IWizardPart>()
            {
                new SelectActionPage( controller, this, this.options )
            };

            return parts.ToArray();
        }




        public void BranchToQuickAction( IWizardController controller, IQuickActionInstance selectedAction )
        {
            // A selection that is not a QuickActionInstance becomes null; listeners are still
            // notified, but no pages are added.
            this.selectedQuickActionInstance = selectedAction as QuickActionInstance;

            SelectedActionChanged?.Invoke( this, EventArgs.Empty );

            if ( this.selectedQuickActionInstance != null )
            {
                var parts = new List<IWizardPart>();

                // Add a page to update the PostSharp NuGet package if needed.
                Version requiredVersion = this.selectedQuickActionInstance.Parent.RequiredVersion;

                // The upgrade check runs only when the action's parent names a required version
                // and there is at least one target project.
                if ( requiredVersion != null  && this.context.TargetProjects.Count > 0 )
                {
                    var upgradeProcess = new UpgradePackageProcess(
                        this.context.TargetProjects,
                        requiredVersion, this.selectedQuickActionInstance.Parent.NugetPackageService );

                    if ( upgradeProcess.IsRequired )
                    {
                        // Upgrade pages are added first, so they come before the parameter page.
                        parts.AddRange( upgradeProcess.GetParts( controller ) );
                    }
                }

                // Add a page to ask parameters of the selected quick action
                var quickActionProcess = this.selectedQuickActionInstance.GetUserInterface();
                // An action with no user interface adds no parameter page; if no page is needed,
                // the controller is branched with an empty array.
                if ( quickActionProcess != null )
                {
                    parts.Add( quickActionProcess.ToWizardPart( controller ) );
                }

                // Add the pages.
                controller.Branch( parts.ToArray() );
            }
        }

        public QuickActionInstance SelectedAction => this.selectedQuickActionInstance;

        public event EventHandler SelectedActionChanged;

        // This method does not execute the action. It is just done to collect knowledge about what should be done.
        public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            return this.selectedQuickActionInstance.GetTasks( acceptCache );
        }

        protected SelectActionProcess( [NotNull] QuickActionContext context, [NotNull] IEnumerable<IQuickActionInstance> actions,
            [NotNull] SelectActionOptions options)
        {
            this.context = context;
            this.options = options;

            // Actions are sorted once here with QuickActionInstanceComparer and kept in an
            // immutable list.
            this.QuickActions = actions.OrderBy( instance => instance, new QuickActionInstanceComparer() ).ToImmutableList();
        }
    }
}
