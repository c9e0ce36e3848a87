/*
 * A wizard page that lists projects as checkable models, enables Next only while at least one is
 * checked, and hands the checked projects to the solution-level process when Next is pressed.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Settings.Wizard;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    /// <summary>
    /// Interaction logic for SelectProjectsPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class SelectProjectsPage : WizardPage
    {
        [Reference]
        private readonly ISolutionLevelProcess process;

        [Child]
        public ImmutableList<ProjectModel> Projects { get;  private set; }

        public override void OnNext()
        {
            // The checked selection is passed to the process before the base page advances.
            this.process.SelectProjects(this.Projects.Where(p => p.IsSelected).Select(p => p.Project).ToList());
            base.OnNext();
        }

        private void IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // Rescans every model on each check change, so unchecking the last one disables Next.
            this.NextButtonEnabled = this.Projects.Any(p => p.IsSelected);
        }
    }
}
