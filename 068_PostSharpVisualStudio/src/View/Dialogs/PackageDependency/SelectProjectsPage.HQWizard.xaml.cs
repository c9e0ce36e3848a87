/*
 * Wizard page that lists projects with selection flags and keeps Next enabled only while at least
 * one is selected. On Next it passes the selected projects to the process, then lets the base page
 * advance.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EnvDTE;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Configuration;
using PostSharp.VisualStudio.Documentation;
using PostSharp.VisualStudio.UI.Data;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    [NotifyPropertyChanged]
    public partial class SelectProjectsPage : WizardPage
    {
        private readonly ISolutionLevelProcess process;

        internal SelectProjectsPage( IWizardController controller, ISolutionLevelProcess process,
                                     ProjectModel[] projects )
            : base( controller, process )
        {
            this.process = process;
            // Assigned before InitializeComponent so the list is in place when the page's markup
            // loads.
            this.Projects = projects;
            this.InitializeComponent();
        }



        public ProjectModel[] Projects { get; set; }

        public override void OnNext()
        {

            // With three projects and two selected, the process receives an array of two projects
            // before the wizard advances.
            this.process.SelectProjects( this.Projects.Where( p => p.IsSelected ).Select( p => p.Project ).ToArray() );
            base.OnNext();
        }

        private void IsCheckedChanged( object sender, RoutedEventArgs e )
        {
            // An empty list also disables Next, because Any returns false.
            this.NextButtonEnabled = this.Projects.Any( p => p.IsSelected );
        }
    }

}
