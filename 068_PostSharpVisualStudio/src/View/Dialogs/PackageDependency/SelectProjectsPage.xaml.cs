/*
 * Shows the solution's projects, each with a selection flag, and hands the chosen ones to the
 * shared solution-level process when the user moves on. The Next button tracks whether anything is
 * selected and is recomputed on each checkbox change.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using EnvDTE;
using JetBrains.Annotations;
using PostSharp.Aspects.Internals;
using PostSharp.Model;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    [HasOnInstanceConstructed]
    public partial class SelectProjectsPage : WizardPage
    {
        /// <summary>
        /// Marked as a reference, so the page does not own the process, unlike the Projects list,
        /// which is marked as a child.
        /// </summary>
        [Reference]
        private readonly ISolutionLevelProcess process;


        private ImmutableList<ProjectModel> projects;

        [Child]
        [UsedImplicitly( ImplicitUseTargetFlags.WithMembers )]
        public ImmutableList<ProjectModel> Projects
        {
            get => this.projects;
            private set => this.projects = value;
        }


        public override void OnNext()
        {

            // Only the Project objects of selected entries are passed, in list order, as a new
            // list.
            this.process.SelectProjects(this.Projects.Where(p => p.IsSelected).Select(p => p.Project).ToList());

            base.OnNext();
        }


        [SuppressMessage( "ReSharper", "UnusedParameter.Local" )]
        private void IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // With an empty list or no selected entries, Next stays disabled.
            this.NextButtonEnabled = this.Projects.Any(p => p.IsSelected);
        }





    }
}
