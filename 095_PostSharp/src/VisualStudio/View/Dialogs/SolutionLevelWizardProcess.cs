/*
 * Builds the wizard pages for applying a custom-attribute quick action across a solution. The
 * constructor keeps the quick-action model and has MEF fill the imported services. GetParts uses
 * those services to list the solution's projects and test each one against the model's rule, then
 * offers them on a project selection page. SelectProjects writes the projects the user picked back
 * into the model's state.
 */
namespace PostSharp.VisualStudio.View.Dialogs
{
    #region references

    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;
    using EnvDTE;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.Code.Model;
    using PostSharp.Patterns.Formatting.Dialogs;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.PlatformAbstraction.Host;
    using PostSharp.Project;
    using PostSharp.Settings;
    using PostSharp.Settings.Ceip;
    using PostSharp.Settings.Wizard;
    using PostSharp.VisualStudio.Services.QuickAction;
    using PostSharp.VisualStudio.View.Dialogs.Packages;
    using PostSharp.VisualStudio.Utils;
    #endregion

    /// <summary>
    /// Implementation of <see cref="IWizardProcess"/> that serves as a base for other solution level implementations.
    /// </summary>
    [ThreadAffine]
    class SolutionLevelWizardProcess : IWizardProcess, ISolutionLevelProcess
    {
        [Reference, Import]
        private SVsServiceProvider serviceProvider;

        [Import, Reference]
        private IQuickActionContextFilterEvaluator quickActionContextEvaluator;

        [Reference, Import]
        private IQuickActionContextFactory quickActionContextFactory;

        [Reference]
        protected CustomAttributeQuickActionInstance Model;

        protected SolutionLevelWizardProcess ( CustomAttributeQuickActionInstance model, ICompositionService compositionService )

        {
            this.Model = model;

            // The [Import] fields are only filled by this call, so it must run before GetParts
            // dereferences the service provider and quick-action services.
            AttributedModelServices.SatisfyImportsOnce(compositionService, this);
        }
        
        /// <summary>
        /// Returns one page for a solution-level context and no pages otherwise.
        /// </summary>
        public virtual IWizardPart[] GetParts(IWizardController controller)
        {
            var parts = new List<IWizardPart>();
            
            // Project selection only makes sense when the attribute targets the whole solution.
            if (Model.Context.ContextKind == CompilerConfigurationContextKind.Solution)
            {
                MetricsUtilities.ReportFeatureUsage(nameof(SolutionLevelWizardProcess));

                var hierarchies = DteHelpers.GetAllProjects((IVsSolution) this.serviceProvider.GetServiceChecked(typeof(SVsSolution)));

                var projectModels = new List<ProjectModel>();
                foreach (var hierarchie in hierarchies)
                {
                    Project project = hierarchie.ToDteProject();
                    // Projects that cannot be mapped to a DTE project, unsupported projects and
                    // shared projects are dropped and never offered on the page.
                    if (project != null && project.IsProjectSupported() && !project.IsSharedProject())
                    {
                        var quickActionContext = this.quickActionContextFactory.Create(hierarchie);
                        // Eligibility is computed per project from its own quick-action context
                        // against the rule of the parent action, and the result is passed for both
                        // of the model's flags.
                        var eligible = this.quickActionContextEvaluator.IsEligible(quickActionContext, this.Model.Parent.Rule);
                        projectModels.Add(new ProjectModel(project, eligible, eligible));
                    }
                }

                parts.Add(new SelectProjectsPage(controller, this, projectModels));
            }



            // When the context is not Solution this is an empty array.
            return parts.ToArray();
        }

        public virtual void SelectProjects(IList<Project> projects)
        {
          // The selection is frozen as an immutable list, so later changes to the caller's list do
          // not alter the model's target projects.
          this.Model.State.TargetProjects = projects.ToImmutableList();
        }
    }
}
