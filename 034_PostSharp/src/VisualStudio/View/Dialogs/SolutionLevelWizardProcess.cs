/*
 * Builds the wizard pages for applying a custom-attribute quick action to a whole solution, and
 * records which projects the user picks. GetPartsAsync adds a project-selection page only when the
 * model's context is solution-level. For each candidate project it creates a quick-action context
 * and asks the evaluator whether the parent's rule applies. The selection page gets this process,
 * so the user's choice flows back through SelectProjects into the model's state.
 */
namespace PostSharp.VisualStudio.View.Dialogs
{
    using Settings.Ceip;
    using Settings.Wizard;
    using Patterns.Model;
    using Patterns.Threading;
    using PostSharp.VisualStudio.Model;
    using PostSharp.VisualStudio.Model.ProjectSystem;
    using PostSharp.VisualStudio.Services;
    using PostSharp.VisualStudio.Services.Locator;
    using PostSharp.VisualStudio.Services.QuickAction;
    using PostSharp.VisualStudio.View.Dialogs.Packages;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Threading.Tasks;

    [ThreadAffine]
    internal class SolutionLevelWizardProcess : IWizardProcess, ISolutionLevelProcess
    {
        [Reference]
        private IQuickActionContextFilterEvaluator quickActionContextEvaluator;
        private AsyncRef<IQuickActionContextFactory> quickActionContextFactory;
        private IWorkspaceService workspaceService;

        [Reference]
        protected CustomAttributeQuickActionInstance Model;

        public SolutionLevelWizardProcess(CustomAttributeQuickActionInstance model)
        {
            this.Model = model;
        }

        public virtual async Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            // For any other context kind no page is built and an empty array is returned.
            if (this.Model.Context.ContextKind == QuickActionContextKind.Solution)
            {
                MetricsUtilities.ReportFeatureUsage("SolutionLevelWizardProcess");
                List<ProjectModel> projectModels = new List<ProjectModel>();
                PsSolutionInfo solution = await workspaceService.GetSolutionAsync();

                foreach (PsProjectInfo project in solution.Projects)
                {
                    // Null, unsupported and shared projects are skipped, so they never appear on
                    // the selection page.
                    if (project != null && project.IsSupported && !project.IsShared)
                    {
                        QuickActionContext context = (await quickActionContextFactory.GetValueAsync()).Create(project);
                        bool eligible = await quickActionContextEvaluator.IsEligibleAsync(context, Model.Parent.Rule, System.Threading.CancellationToken.None);
                        // The same eligibility result is passed for both boolean flags of the
                        // project model.
                        projectModels.Add(new ProjectModel(project, eligible, eligible));
                    }
                }

                parts.Add(new SelectProjectsPage(controller, this, projectModels));
            }

            return parts.ToArray();
        }

        public virtual void SelectProjects(IList<PsProjectInfo> projects)
        {
            // Copying into an immutable list means later changes to the caller's list do not alter
            // the stored targets.
            this.Model.State.TargetProjects = projects.ToImmutableList();
        }
    }
}
