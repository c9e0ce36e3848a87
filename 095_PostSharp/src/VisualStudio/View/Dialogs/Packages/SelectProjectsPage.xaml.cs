/*
 * Wizard page that lists projects for selection: each checkbox change enables Next only while a
 * project is selected, and Next hands the selected projects to the solution-level process.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class SelectProjectsPage : WizardPage
    {
        [Reference]
        private readonly ISolutionLevelProcess process;

        [Child]
        public ImmutableList<ProjectModel> Projects { get; private set; }

        public override void OnNext()
        {
            // The selection is handed over before the base advance runs.
            this.process.SelectProjects(this.Projects.Where(p => p.IsSelected).Select(p => p.Project).ToList());
            base.OnNext();
        }

        private void IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // With no projects, or none checked, Next stays disabled.
            this.NextButtonEnabled = this.Projects.Any(p => p.IsSelected);
        }
    }
}
