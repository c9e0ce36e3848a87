/*
 * Wizard page listing projects as checkable models. Checking a project toggles the Next button,
 * and advancing hands the chosen projects to the solution-level process before the base step runs.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    /// <summary>
    /// Page <see cref="WizardWindow"/> to select the projects.
    /// </summary>
    [HasInherited]
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class SelectProjectsPage : WizardPage
    {
        /// <summary>
        /// Receives the selection in OnNextAsync and is referenced, not owned.
        /// </summary>
        [Reference]
        private readonly ISolutionLevelProcess process;

        /// <summary>
        /// A list of models representing projects.
        /// </summary>
        [Child]
        public ImmutableList<ProjectModel> Projects { get; private set; }

        public override async System.Threading.Tasks.Task OnNextAsync()
        {
            // Only checked models are sent, each unwrapped to its project and collected into a
            // list.
            process.SelectProjects(
                Projects
                    .Where(p => p.IsSelected)
                    .Select(p => p.Project).ToList());

            // Runs after the selection is handed over, so later steps see it.
            await base.OnNextAsync();
        }

        private void IsCheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty list or one with no checked project gives false, which disables Next.
            this.NextButtonEnabled = this.Projects.Any(p => p.IsSelected);
        }
    }
}
