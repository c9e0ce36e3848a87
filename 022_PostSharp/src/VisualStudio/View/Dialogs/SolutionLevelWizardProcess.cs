/*
 * Builds the wizard pages for applying a custom-attribute quick action across a whole solution,
 * and records the projects chosen. When the model's context is solution-wide, GetPartsAsync loads
 * the solution, builds a quick-action context for each non-null project and checks it against the
 * parent rule. It then passes the resulting project models to one project-selection page, along
 * with this process. SelectProjects stores the chosen projects on the model's state.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Model.Source;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.Dialogs.Packages;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    internal class SolutionLevelWizardProcess: IWizardProcess, ISolutionLevelProcess
    {
        protected CustomAttributeQuickActionInstance Model;

        [Import]
        [Reference]
        private IQuickActionContextFilterEvaluator QuickActionContextEvaluator { get; set; }
        [Import]
        [Reference]
        private AsyncRef<IQuickActionContextFactory> QuickActionContextFactory { get; set; }
        [Import]
        [Reference]
        private IPostSharpWorkspace PostSharpWorkspace { get; set; }

        protected SolutionLevelWizardProcess( CustomAttributeQuickActionInstance model )
        {
            this.Model = model;
        }

        public virtual async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();

            if ( this.Model.Context.ContextKind == QuickActionContextKind.Solution )
            {
                MetricsUtilities.ReportFeatureUsage( "SolutionLevelWizardProcess" );
                var projectModels = new List<ProjectModel>();
                var solution = await this.PostSharpWorkspace.GetSolutionAsync( 
                    ApplicationClosingCancellation.Token );

                foreach (var project in solution.Projects)
                {
                    if (project != null)
                    {
                        // Every await here uses the application-closing token, so shutting down
                        // can cancel the per-project eligibility checks.
                        var context = (await this.QuickActionContextFactory.GetValueAsync(ApplicationClosingCancellation.Token)).Create( project );
                        var isEligible = await this.QuickActionContextEvaluator.IsEligibleAsync( context, this.Model.Parent.Rule, ApplicationClosingCancellation.Token );
                        // The eligibility result fills both of the remaining ProjectModel
                        // arguments.
                        projectModels.Add( new ProjectModel(project, isEligible, isEligible) );
                    }
                    
                }
                parts.Add( new SelectProjectsPage( controller, this, projectModels ) );
            }

            // Any context kind other than Solution yields an empty array, so no pages are shown.
            return parts.ToArray();
        }


        public virtual void SelectProjects( IList<PsProjectInfo> projects )
        {
            // ToImmutableList gives the state its own immutable collection, so later edits to the
            // caller's list do not reach it.
            this.Model.State.TargetProjects = projects.ToImmutableList();
        }
    }
}
